/*
 * Tests the application's startup against a StubServer whose state is changed by editing a
 * dictionary and calling Save. One test runs the real entry point with client.ini pointing at the
 * stub. The others open the main form through StatusAtStart, which applies an optional setup,
 * waits for the status bar to leave its checking text, and returns that text with the dialogs
 * recorded meanwhile. Update drives the upgrade dialog the same way. ServerUrl and ApiKey are
 * restored after each such run, so tests can change them freely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalraRa.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartCleansUpLoadsClientIniAndShowsStatus()
        {
            using (StubServer s = new StubServer(StubServer.Data()))
            {
                // The shipped client.ini is read first so the finally block can put it back.
                string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.ini");
                string shipped = File.ReadAllText(ini);
                string old = Application.ExecutablePath + ".old";
                try
                {
                    // The file has a comment line, a trailing slash on the URL and an unknown key.
                    // The assertion below expects the URL without the slash, so all three must be
                    // tolerated.
                    File.WriteAllText(ini, "; 注释\n[server]\nServerUrl = " + s.Url + "/\nApiKey=test-key\nUnknown=1\n");
                    // Clearing ServerUrl makes the later equality prove the value came from the
                    // ini.
                    AppConfig.ServerUrl = "";
                    // A stale ".old" file beside the executable lets the test observe startup
                    // cleanup.
                    File.WriteAllText(old, "x");
                    string status = null, device = null;
                    Ui.Run(() =>
                    {
                        // The timer polls every 100 ms while the application's own message loop
                        // runs inside EntryPoint.Invoke.
                        Timer t = new Timer { Interval = 100 };
                        t.Tick += delegate
                        {
                            MainForm f = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                            // Waits until the main form exists and the status no longer reads
                            // "checking server status".
                            if (f == null || Ui.Status(f, 0).Text == "正在检查服务端状态...") return;
                            status = Ui.Status(f, 0).Text;
                            device = Ui.Status(f, 3).Text;
                            t.Stop();
                            // Closing the form ends the entry point, so Invoke returns and the
                            // assertions run.
                            f.Close();
                        };
                        t.Start();
                        typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
                    });
                    Assert.False(File.Exists(old));
                    Assert.Equal(s.Url, AppConfig.ServerUrl);
                    Assert.Equal("运行中", status);
                    // Status item 3 shows the device id and version 1.0.2, the same version the
                    // update test treats as current.
                    Assert.Equal("设备ID: " + DeviceId.Value + "  |  v1.0.2", device);
                }
                finally
                {
                    File.WriteAllText(ini, shipped);
                    File.Delete(old);
                }
            }
        }

        [Fact]
        public void DeviceIdIsEightCharactersKeptOnDisk()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "大阳条形码生成器", "device.id");
            string id = DeviceId.Value;
            Assert.Matches("^[A-Z0-9]{8}$", id);
            Assert.Equal(id, File.ReadAllText(file).Trim());

            // 下次启动读回同一个 id
            MethodInfo load = typeof(DeviceId).GetMethod("LoadOrCreate", BindingFlags.NonPublic | BindingFlags.Static);
            // Calling the private LoadOrCreate again stands in for a second launch; it must read
            // the stored id back rather than create a new one.
            Assert.Equal(id, load.Invoke(null, null));
        }

        [Fact]
        public void StatusAtStartShowsEachServerState()
        {
            Dictionary<string, object> data = StubServer.Data();
            using (StubServer s = new StubServer(data))
            {
                // Default stub data gives the running state.
                Assert.Equal("运行中", StatusAtStart(null).Item1);

                data["enabled"] = false;
                s.Save(data);
                Assert.Equal("服务端已停用", StatusAtStart(null).Item1);

                // The ban map is keyed by this device's id. Its Markdown reason appears in the
                // dialog with the asterisks removed, as the next assertion checks.
                data["banned"] = new Dictionary<string, object> { { DeviceId.Value, "**违规**使用" } };
                s.Save(data);
                Tuple<string, List<string>> banned = StatusAtStart(null);
                Assert.Equal("本设备已被封禁", banned.Item1);
                Assert.Contains("本设备已被封禁\n\n违规使用", banned.Item2.Single());

                // The setup lambda sets a wrong key; StatusAtStart restores the original
                // afterwards.
                Assert.Equal("服务端密钥错误", StatusAtStart(() => AppConfig.ApiKey = "wrong").Item1);
                // Port 1 on loopback is expected to refuse connections, giving the offline state.
                Assert.Equal("离线:无法连接服务端", StatusAtStart(() => AppConfig.ServerUrl = "http://127.0.0.1:1").Item1);
            }
        }

        // 启动主窗口(可再做一步操作),返回状态栏文字和期间弹出的对话框
        private static Tuple<string, List<string>> StatusAtStart(Action setup, Action<MainForm> then = null)
        {
            string status = null;
            List<string> seen = null;
            // Saved before setup runs, so the restore at the end undoes whatever setup changed.
            string url = AppConfig.ServerUrl, key = AppConfig.ApiKey;
            if (setup != null) setup();
            Ui.Run(() =>
            {
                using (Dialogs d = new Dialogs())
                {
                    MainForm f = Ui.ShowMain();
                    // Blocks until the startup check has finished.
                    Ui.Pump(() => Ui.Status(f, 0).Text != "正在检查服务端状态...");
                    // A condition that is never true just pumps messages for 400 ms, so dialogs
                    // raised after the status changes are still recorded.
                    Ui.Pump(() => false, 400);
                    status = Ui.Status(f, 0).Text;
                    if (then != null) then(f);
                    // Seen is read inside the using block, before the Dialogs recorder is
                    // disposed.
                    seen = d.Seen;
                }
            });
            AppConfig.ServerUrl = url;
            AppConfig.ApiKey = key;
            return Tuple.Create(status, seen);
        }

        [Fact]
        public void UpdateDialogOpensAndTakesOnlyASignedProgram()
        {
            Dictionary<string, object> data = StubServer.Data();
            using (StubServer s = new StubServer(data))
            {
                string exe = Path.Combine(s.Dir, "files", "CalraRa.exe");
                // "1.0.10" must count as newer than the running 1.0.2, so versions are compared
                // part by part: 10 > 2, where a string comparison would rank it lower.
                data["latest"] = new Dictionary<string, object> { { "version", "1.0.10" }, { "notes", "修复若干问题" }, { "url", s.Url + "/files/CalraRa.exe" } };
                s.Save(data);
                // 两种文件都在下载后被拒绝,不会替换正在运行的测试进程:不是 MZ 开头的文件……
                File.WriteAllText(exe, "not a program");
                string seen = Update("不是有效程序", "not a program");
                Assert.Contains("发现新版本 1.0.10", seen);
                Assert.Contains("修复若干问题", seen);

                // ……和途中被改过的程序:签名出自 UpdateKey 的密钥,内容却已不同
                using (RSA rsa = RSA.Create())
                {
                    AppConfig.UpdateKey = rsa.ToXmlString(false);
                    // The signature covers "MZ program", but the served file differs, so
                    // verification must fail.
                    File.WriteAllBytes(exe + ".sig", rsa.SignData(Encoding.ASCII.GetBytes("MZ program"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    File.WriteAllText(exe, "MZ program, changed");
                    Update("签名校验失败", "MZ program, changed");
                    AppConfig.UpdateKey = "";
                }

                // A latest version equal to the running one must raise no dialog, hence the empty
                // list.
                data["latest"] = new Dictionary<string, object> { { "version", "1.0.2" }, { "notes", "" }, { "url", s.Url + "/files/CalraRa.exe" } };
                s.Save(data);
                Assert.Empty(StatusAtStart(null).Item2);
            }
        }

        // 启动时弹出升级窗口,点「立即升级」,等「稍后」重新可用;核对提示和下载到 .new 的内容,返回窗口文字
        private static string Update(string expect, string downloaded)
        {
            string label = null, seen = null;
            // 万一校验失效:.old 处的目录让替换失败,测试进程不会被换掉
            string guard = Application.ExecutablePath + ".old";
            Directory.CreateDirectory(guard);
            try
            {
                Ui.Run(() =>
                {
                    using (Dialogs d = new Dialogs())
                    {
                        bool started = false;
                        // The first call clicks "upgrade now" and keeps the dialog open. Later
                        // calls wait until "later" is enabled again, which marks the end of the
                        // attempt, then read the first label and close.
                        d.Handle = u =>
                        {
                            if (!started) { started = true; Ui.Button(u, "立即升级").PerformClick(); return false; }
                            if (!Ui.Button(u, "稍后").Enabled) return false;
                            label = Ui.All<Label>(u).First().Text;
                            u.Close();
                            return true;
                        };
                        Ui.ShowMain();
                        // Fails the test if the label is never captured.
                        Assert.True(Ui.Pump(() => label != null));
                        seen = d.Seen.Single();
                    }
                });
            }
            finally
            {
                Directory.Delete(guard);
            }
            Assert.Contains(expect, label);
            // The rejected download is still left at ".new"; its content shows which file was
            // fetched, and it is deleted afterwards.
            Assert.Equal(downloaded, File.ReadAllText(Application.ExecutablePath + ".new"));
            File.Delete(Application.ExecutablePath + ".new");
            return seen;
        }

        [Fact]
        public void UnseenAnnouncementsPopUpOnceAndTheLabelListsAll()
        {
            Dictionary<string, object> data = StubServer.Data();
            using (StubServer s = new StubServer(data))
            {
                // With no announcements, clicking the announcements item shows one dialog carrying
                // the "no announcements" text.
                Assert.Contains("暂无公告", ClickAnnouncements().Single());

                data["announcements"] = new object[]
                {
                    new Dictionary<string, object> { { "id", 1 }, { "title", "欢迎" }, { "content", "第一条" } },
                    new Dictionary<string, object> { { "id", 2 }, { "title", "维护" }, { "content", "第二条" } }
                };
                s.Save(data);
                // Both unseen announcements pop up, in list order.
                List<string> popped = StatusAtStart(null).Item2;
                Assert.Equal(2, popped.Count);
                Assert.Contains("欢迎\n\n第一条", popped[0]);
                Assert.Contains("维护\n\n第二条", popped[1]);

                // 已读标记在服务端,重新启动不再弹出;公告按钮列出全部
                Assert.True(Ui.Pump(() => ApiClient.GetAnnouncements().Items.All(a => !a.Unseen), 3000));
                List<string> listed = ClickAnnouncements();
                string list = listed.Single();
                Assert.Contains("欢迎\n维护", list);
                Assert.Contains("欢迎\n\n第一条", list);
            }
        }

        private static List<string> ClickAnnouncements()
        {
            // Status item 1 is clicked only after the startup check has settled.
            return StatusAtStart(null, f => Ui.Status(f, 1).PerformClick()).Item2;
        }
    }
}
