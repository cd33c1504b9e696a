/*
 * Test plumbing for the MainForm tests. StubServer starts a Python stub on a free loopback port
 * with a JSON data file in a temporary folder and points the static AppConfig at it. Ui runs every
 * test body on one long-lived STA thread and offers helpers to find controls, pump messages and
 * click cards. Dialogs uses a WinForms timer on that same thread to record and close modal boxes
 * that would otherwise block the calling test. Tests are serialized because they share AppConfig's
 * static settings and that single UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalraRa.Tests
{
    // 测试用:在空闲端口启动 stubs/server.py,数据文件放在临时目录,并让 AppConfig 指向它
    public sealed class StubServer : IDisposable
    {
        /// <summary>
        /// A fresh folder per server, so data and log files from one test never reach the next.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "calrara-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _proc;

        public StubServer(Dictionary<string, object> data)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "files"));
            // The data file exists before the process starts, so the first request already sees
            // it.
            Save(data);
            // Binding to port 0 lets the OS choose a free port; the listener is stopped right away
            // so the stub can bind to it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            _proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "server.py") + "\" --port " + Port + " --data \"" + DataFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Waits up to 100 × 50 ms = 5 s for the stub to accept connections; if it never does,
            // the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            // These globals are not restored on Dispose; the next StubServer overwrites them.
            AppConfig.ServerUrl = Url;
            AppConfig.ApiKey = "test-key";
            AppConfig.FailClosed = true;
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string DataFile { get { return Path.Combine(Dir, "server.json"); } }

        public static Dictionary<string, object> Data()
        {
            // The API key matches the one set above, and latest version 1.0.2 equals AppVersion,
            // so no update is offered; "banned" maps device ids to reasons.
            return new Dictionary<string, object>
            {
                { "apiKey", "test-key" },
                { "enabled", true },
                { "banned", new Dictionary<string, object>() },
                { "latest", new Dictionary<string, object> { { "version", "1.0.2" }, { "notes", "" }, { "url", "" } } },
                { "announcements", new object[0] }
            };
        }

        public void Save(Dictionary<string, object> data)
        {
            File.WriteAllText(DataFile, new JavaScriptSerializer().Serialize(data));
        }

        public List<Dictionary<string, object>> LogRecords()
        {
            string f = Path.Combine(Dir, "server.log.jsonl");
            if (!File.Exists(f)) return new List<Dictionary<string, object>>();
            // The stub's log holds one JSON object per line; with no file yet, the list is empty.
            return File.ReadAllLines(f).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited, which is ignored; the wait lets it
            // release the folder before deletion.
            try { _proc.Kill(); } catch { }
            _proc.WaitForExit(2000);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    // 测试用:在 STA 线程里驱动窗体;模态对话框由定时器记录其文字并关闭
    public static class Ui
    {
        // 所有窗体都在同一个 UI 线程上,与程序本身一样(Mono 的同步上下文只投递到首个 UI 线程)
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

        static Ui()
        {
            // The background thread does not keep the test process alive; STA is needed for the
            // clipboard and for modal dialogs.
            Thread t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Runs queued bodies one after another forever, so all forms share this thread's
                // message handling.
                foreach (Action a in Queue.GetConsumingEnumerable()) a();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The body runs on the UI thread while the caller blocks until it finishes.
                Queue.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally
                    {
                        // Every open form is disposed even when the body throws, so each test
                        // starts with none left over.
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                        done.Set();
                    }
                });
                done.Wait();
            }
            // Wrapping keeps the UI-thread stack trace as the inner exception on the test thread.
            if (error != null) throw new Exception("UI thread failed", error);
        }

        // 处理消息直到条件成立
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Returns false on timeout instead of throwing; callers that ignore the result just
            // carry on.
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static MainForm ShowMain()
        {
            MainForm f = new MainForm();
            // Non-modal Show plus DoEvents lets Load and the first paint run before the test
            // touches the form.
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            // Depth-first, with each parent yielded before its children, so First finds the
            // earliest match in that order.
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T d in All<T>(c)) yield return d;
            }
        }

        public static Button Button(Control root, string text)
        {
            // Matches exact button text; First throws if no such button exists.
            return All<Button>(root).First(b => b.Text == text);
        }

        public static TextBox Input(MainForm f)
        {
            // The first multiline TextBox is taken as the barcode input box.
            return All<TextBox>(f).First(t => t.Multiline);
        }

        public static List<BarcodeCard> Cards(MainForm f)
        {
            return All<BarcodeCard>(f).ToList();
        }

        // 状态栏:0 状态,1 公告,3 设备,5 计数
        public static ToolStripItem Status(MainForm f, int i)
        {
            return All<StatusStrip>(f).First().Items[i];
        }

        // 窗体标题、消息框正文及所有子控件文字
        public static string Describe(Form f)
        {
            // When the form type has a private instance field named msgbox_text, its value is
            // added; otherwise that part is empty.
            FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            string text = f.Text + "\n" + (msg != null ? msg.GetValue(f) : "");
            foreach (Control c in All<Control>(f))
            {
                // ListBox items are listed one per line, since a ListBox's own Text shows only the
                // selection.
                if (c is ListBox) text += "\n" + string.Join("\n", ((ListBox)c).Items.Cast<object>());
                else text += "\n" + c.Text;
            }
            return text;
        }

        // 点击卡片,与用户点击相同
        public static void Click(Control c)
        {
            Clicker.Invoke(c);
        }

        private sealed class Clicker : Control
        {
            public static void Invoke(Control c)
            {
                // InvokeOnClick is protected on Control, so a throwaway subclass raises Click on
                // the target; BarcodeCard.OnClick then toggles it.
                using (Clicker k = new Clicker()) k.InvokeOnClick(c, EventArgs.Empty);
            }
        }
    }

    // 记录并关闭依次弹出的模态对话框;Handle 返回 true 表示该对话框已处理完
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// One entry per dialog, added the first time that dialog is seen.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Called on each tick while its dialog stays open; returning false leaves it open for the
        /// next tick.
        /// </summary>
        public Func<Form, bool> Handle;
        /// <summary>
        /// A WinForms timer ticks on the thread that created it, including inside a modal loop, so
        /// Dialogs must be created inside Ui.Run.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 150 };
        private readonly HashSet<Form> _done = new HashSet<Form>();
        private Form _current;

        public Dialogs(DialogResult answer = DialogResult.OK)
        {
            // The default handler answers with the chosen result and closes at the first tick.
            Handle = f => { f.DialogResult = answer; f.Close(); return true; };
            _timer.Tick += delegate
            {
                // Picks the last open modal form that is visible and not yet handled, i.e. the
                // dialog currently on top.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !_done.Contains(f));
                if (top == null) return;
                // Text is recorded only when the top dialog changes, so repeated Handle calls on
                // one dialog add nothing to Seen.
                if (top != _current) { _current = top; Seen.Add(Ui.Describe(top)); }
                if (Handle(top)) _done.Add(top);
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
