/*
 * Offers a new version, downloads it and replaces the running executable. StartUpdate downloads
 * asynchronously to the executable path plus ".new" and shows progress on the bar. OnDownloadDone
 * rejects the file unless the download succeeded, the file starts with the MZ header and its RSA
 * signature verifies. Only then does ApplySwap move the running file to ".old", move the new file
 * into place, start it and exit. _downloading stays set during the download, blocks the later
 * button and closing, and Fail restores the buttons after any failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CalraRa
{
    // ===== 在线升级弹窗:展示更多信息 + 一键下载并替换自身 =====
    public class UpdateForm : Form
    {
        private readonly string _url;
        private readonly RichTextBox _rtb;
        private readonly ProgressBar _bar;
        private readonly Label _lbl;
        private readonly Button _btnUpdate;
        private readonly Button _btnLater;

        /// <summary>
        /// _wc and _tmp belong to a single download; _wc is disposed and cleared as soon as that
        /// download completes.
        /// </summary>
        private WebClient _wc;
        private string _tmp;
        private bool _downloading;

        public UpdateForm(string version, string notes, string url)
        {
            _url = url;
            Text = "在线升级";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 440);
            MinimumSize = new Size(400, 320);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);
            ShowInTaskbar = false;
            MaximizeBox = false;

            _rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White
            };
            _rtb.LinkClicked += (s, e) =>
            {
                try { Process.Start(e.LinkText); } catch { }
            };

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 16, 18, 8)
            };
            contentPanel.Controls.Add(_rtb);

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                Padding = new Padding(16, 8, 16, 12)
            };

            _lbl = new Label
            {
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.Gray,
                Text = ""
            };
            _bar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Height = 18,
                Visible = false
            };
            var btnRow = new Panel { Dock = DockStyle.Bottom, Height = 38 };
            _btnLater = MakeBtn("稍后", false);
            _btnLater.Click += (s, e) => { if (!_downloading) Close(); };
            _btnUpdate = MakeBtn("立即升级", true);
            _btnUpdate.Click += (s, e) => StartUpdate();
            btnRow.Controls.Add(_btnLater);
            btnRow.Controls.Add(_btnUpdate);

            bottom.Controls.Add(btnRow);
            bottom.Controls.Add(_bar);
            bottom.Controls.Add(_lbl);

            Controls.Add(contentPanel);
            Controls.Add(bottom);
            contentPanel.BringToFront();

            // Without a URL the update button stays disabled, and Fail keeps it disabled.
            if (string.IsNullOrEmpty(_url))
            {
                _btnUpdate.Enabled = false;
            }

            // 句柄建好后再渲染:Mono 的 RichTextBox 在此之前会丢掉文字格式
            Load += (s, e) => MarkdownRender.Apply(_rtb, "# 发现新版本 " + version + "\n\n当前版本:v" + ApiClient.AppVersion + "\n\n" + notes);
        }

        private Button MakeBtn(string text, bool primary)
        {
            var b = new Button
            {
                Text = text,
                Dock = DockStyle.Right,
                Width = primary ? 110 : 100,
                Height = 32,
                FlatStyle = primary ? FlatStyle.Flat : FlatStyle.System
            };
            if (primary)
            {
                b.BackColor = Color.FromArgb(79, 110, 247);
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
            }
            return b;
        }

        // ---- 下载并替换自身(受支持的 exe 直链) ----

        private void StartUpdate()
        {
            if (string.IsNullOrEmpty(_url)) return;
            _downloading = true;
            _btnUpdate.Enabled = false;
            _btnLater.Enabled = false;
            _bar.Visible = true;
            _bar.Value = 0;
            _lbl.Text = "正在下载更新…";

            _tmp = Application.ExecutablePath + ".new";
            try { if (File.Exists(_tmp)) File.Delete(_tmp); } catch { }

            try
            {
                // Sets the protocol list for the whole process, not just this client, before the
                // HTTPS request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                _wc = new WebClient();
                _wc.DownloadProgressChanged += (s, e) =>
                {
                    // Percentages outside 0..100 are not copied to the bar, whose Value setter
                    // throws for them, but they still appear in the label.
                    if (e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100) _bar.Value = e.ProgressPercentage;
                    _lbl.Text = "正在下载更新… " + e.ProgressPercentage + "%";
                };
                _wc.DownloadFileCompleted += OnDownloadDone;
                // Returns at once; completion, errors included, arrives in OnDownloadDone. Only
                // failures raised while starting, such as a malformed URL, reach the catch below.
                _wc.DownloadFileAsync(new Uri(_url), _tmp);
            }
            catch (Exception ex)
            {
                _downloading = false;
                Fail("下载失败:" + ex.Message);
            }
        }

        private void OnDownloadDone(object sender, AsyncCompletedEventArgs e)
        {
            // The checks run in this order: transport error, cancellation, missing MZ header, then
            // signature. Each failure stops before the installed file is touched. A rejected .new
            // file stays on disk until the next StartUpdate or the next program start deletes it.
            _downloading = false;
            if (_wc != null) { _wc.Dispose(); _wc = null; }

            if (e.Error != null) { Fail("下载失败,请改用浏览器下载。"); return; }
            if (e.Cancelled) { Fail("下载已取消。"); return; }
            if (!IsExe(_tmp)) { Fail("下载内容不是有效程序,请检查“下载地址”应为 exe 直链,或用浏览器下载。"); return; }
            if (!IsSigned(_tmp, _url + ".sig")) { Fail("下载内容的签名校验失败,已拒绝升级。"); return; }

            ApplySwap();
        }

        // 当前运行中文件改名腾位 -> 把新文件放回原路径 -> 重启
        // (Windows 允许改名正在运行的 exe,故可避开 .bat 方案弹出黑窗的问题)
        private void ApplySwap()
        {
            // The running file can be renamed but not overwritten, so it is moved aside first. If
            // the second move fails, the rollback moves .old back only when the original path is
            // empty, then removes the downloaded copy.
            string dest = Application.ExecutablePath;
            string old = dest + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(dest, old);
                File.Move(_tmp, dest);
            }
            catch (Exception ex)
            {
                // 回滚:如果新文件没放进去,把 .old 改回原位
                try { if (!File.Exists(dest) && File.Exists(old)) File.Move(old, dest); } catch { }
                try { if (File.Exists(_tmp)) File.Delete(_tmp); } catch { }
                Fail("无法替换程序文件(可能无写入权限):" + ex.Message);
                return;
            }

            _lbl.Text = "升级完成,正在重启…";
            // The new process starts before this one exits, and the .old file left behind is
            // deleted by Program.CleanupAfterUpdate at the next launch.
            try { Process.Start(dest); }
            catch (Exception ex) { Fail("升级完成,但无法重启:" + ex.Message + ",请手动重新打开程序。"); return; }
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns the UI to its idle state so the user can retry or close, while the label keeps
        /// the message.
        /// </summary>
        private void Fail(string msg)
        {
            _lbl.Text = msg;
            _bar.Visible = false;
            _btnUpdate.Enabled = !string.IsNullOrEmpty(_url);
            _btnLater.Enabled = true;
        }

        private static bool IsExe(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    // Reads only the first two bytes. A file shorter than that, or one that cannot
                    // be opened, counts as not an executable.
                    if (fs.Length < 2) return false;
                    int b0 = fs.ReadByte(), b1 = fs.ReadByte();
                    return b0 == 0x4D && b1 == 0x5A; // "MZ"
                }
            }
            catch { return false; }
        }

        // 用 client.ini 的 UpdateKey(RSA 公钥)校验下载地址加 .sig 处的签名(SHA-256);无公钥或不符即拒绝
        private static bool IsSigned(string path, string sigUrl)
        {
            try
            {
                using (WebClient wc = new WebClient())
                using (RSA rsa = RSA.Create())
                {
                    // Any failure here, such as a key that cannot be parsed, a missing .sig file
                    // or a network error, is caught and reported as unsigned. The signature covers
                    // the whole downloaded file, using PKCS#1 v1.5 padding.
                    rsa.FromXmlString(AppConfig.UpdateKey);
                    byte[] sig = wc.DownloadData(sigUrl);
                    return rsa.VerifyData(File.ReadAllBytes(path), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels every close request while a download runs, including the title-bar button,
            // so the form is still open when the completion handler updates it.
            if (_downloading)
            {
                // 下载进行中不允许关闭
                e.Cancel = true;
            }
            else
            {
                base.OnFormClosing(e);
            }
        }
    }
}
