/*
 * Entry point: removes leftovers from an earlier self-update, sets up WinForms rendering, loads
 * the configuration and runs the main window.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CalraRa
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Runs before any window opens, when the .old file left by UpdateForm.ApplySwap
            // belongs to a process that has already exited.
            CleanupAfterUpdate();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppConfig.Load();
            Application.Run(new MainForm());
        }

        // 在线升级若进行过运行中文件替换,会留下 .old / .new 残骸;升级后下次启动自动清理
        private static void CleanupAfterUpdate()
        {
            try
            {
                string exe = Application.ExecutablePath;
                string[] suffix = { ".old", ".new" };
                foreach (string s in suffix)
                {
                    string p = exe + s;
                    if (File.Exists(p)) { try { File.Delete(p); } catch { } }
                }
            }
            catch { }
        }
    }
}
