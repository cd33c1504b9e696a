/*
 * A window that turns typed lines into Code128 barcode cards in a wrapping gallery, then lets the
 * user select, delete, copy, play or print them. _items holds the generated records, and the
 * gallery holds one BarcodeCard per record in the same order; every add or remove is followed by
 * Renumber, LayoutCards and UpdateCount. Generation first asks the server for status and can
 * refuse on a ban, a disabled service, or an unreachable server when FailClosed is set. Status and
 * announcements are also fetched on pool threads after the form loads, with the results marshalled
 * back through BeginInvoke. Printing walks _printList with _printIndex across successive PrintPage
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Windows.Forms;

namespace CalraRa
{
    public class MainForm : Form
    {
        /// <summary>
        /// Minimum card width in pixels. LayoutCards also uses it, together with CardMargin, to
        /// decide how many columns fit.
        /// </summary>
        private const int MinCardW = 440;
        private const int CardMargin = 6;      // 卡片四周外边距
        /// <summary>
        /// Generated items in creation order. AddCard appends each card in the same loop, so
        /// gallery order matches this list. GatherTargets falls back to a copy of it.
        /// </summary>
        private readonly List<BarcodeItem> _items = new List<BarcodeItem>();

        private FlowLayoutPanel _gallery;
        private Label _emptyHint;
        private TextBox _txtInput;
        private CheckBox _chkShowText;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripStatusLabel _annLabel;
        private ToolStripStatusLabel _deviceLabel;
        private ToolStripStatusLabel _countLabel;
        private bool _banned;
        /// <summary>
        /// Shown by ShowBanned; when empty, a default message is shown instead.
        /// </summary>
        private string _banReason = "";
        /// <summary>
        /// Replaced wholesale by OnAnnouncements and read by the status-bar link.
        /// </summary>
        private List<Announcement> _announcements = new List<Announcement>();

        /// <summary>
        /// Shared across PrintPage calls. _printList is fixed when printing starts, and _printIndex
        /// points at the next item to draw.
        /// </summary>
        private List<BarcodeItem> _printList;
        private int _printIndex;
        /// <summary>
        /// Re-entrancy guard. Resizing cards and setting AutoScrollMinSize can change the gallery's
        /// client size and raise ClientSizeChanged again while LayoutCards is still running.
        /// </summary>
        private bool _layouting;

        public MainForm()
        {
            Text = "大阳条形码（code128）生成器 - support@mail.example";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 680);
            MinimumSize = new Size(760, 520);
            WindowState = FormWindowState.Maximized;
            Font = new Font("Microsoft YaHei", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildUi();
            // Deferred to Load because both fetches report back through BeginInvoke, which needs
            // the window handle to exist.
            Load += (s, e) => { RefreshStatusAsync(); LoadAnnouncementsAsync(); };
        }

        private void BuildUi()
        {
            // ---- 底部状态栏 ----
            StatusStrip status = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel("正在检查服务端状态...");
            _statusLabel.Spring = true;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _annLabel = new ToolStripStatusLabel("📢 公告");
            _annLabel.IsLink = true;
            _annLabel.LinkColor = Color.FromArgb(79, 110, 247);
            _annLabel.Click += delegate { ShowAllAnnouncements(); };
            // This may be the first read of DeviceId.Value, which can create the id file.
            _deviceLabel = new ToolStripStatusLabel("设备ID: " + DeviceId.Value + "  |  v" + ApiClient.AppVersion);
            _countLabel = new ToolStripStatusLabel("");
            status.Items.Add(_statusLabel);
            status.Items.Add(_annLabel);
            status.Items.Add(new ToolStripSeparator());
            status.Items.Add(_deviceLabel);
            status.Items.Add(new ToolStripSeparator());
            status.Items.Add(_countLabel);

            // ---- 顶部输入区 ----
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 170;
            top.Padding = new Padding(12);
            top.BackColor = Color.White;

            Panel right = new Panel();
            right.Dock = DockStyle.Right;
            right.Width = 190;
            right.BackColor = Color.White;

            _chkShowText = new CheckBox();
            _chkShowText.Text = "条码下方显示文字";
            _chkShowText.Checked = true;
            _chkShowText.Location = new Point(10, 10);
            _chkShowText.AutoSize = true;
            _chkShowText.CheckedChanged += delegate
            {
                // ShowText is static on BarcodeCard, so one setting covers every card; Invalidate
                // repaints the existing cards.
                BarcodeCard.ShowText = _chkShowText.Checked;
                foreach (var card in Cards()) card.Invalidate();
            };
            right.Controls.Add(_chkShowText);

            Button btnGen = new Button();
            btnGen.Text = "生成条形码";
            btnGen.Location = new Point(10, 44);
            btnGen.Size = new Size(170, 50);
            btnGen.BackColor = Color.FromArgb(79, 110, 247);
            btnGen.ForeColor = Color.White;
            btnGen.FlatStyle = FlatStyle.Flat;
            btnGen.FlatAppearance.BorderSize = 0;
            btnGen.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
            btnGen.Click += delegate { OnGenerate(); };
            right.Controls.Add(btnGen);

            Button btnClear = new Button();
            btnClear.Text = "清空数据";
            btnClear.Location = new Point(10, 104);
            btnClear.Size = new Size(170, 36);
            btnClear.FlatStyle = FlatStyle.Flat;
            btnClear.FlatAppearance.BorderColor = Color.FromArgb(219, 223, 231);
            btnClear.BackColor = Color.FromArgb(245, 247, 251);
            btnClear.ForeColor = Color.FromArgb(90, 100, 114);
            btnClear.Font = new Font("Microsoft YaHei", 9.5f);
            btnClear.Click += delegate { ClearAll(); };
            right.Controls.Add(btnClear);

            Label lbl = new Label();
            lbl.Text = "条码内容(每行一条):";
            lbl.Dock = DockStyle.Top;
            lbl.Height = 22;
            _txtInput = new TextBox();
            _txtInput.Multiline = true;
            _txtInput.ScrollBars = ScrollBars.Vertical;
            _txtInput.Dock = DockStyle.Fill;
            _txtInput.Font = new Font("Consolas", 11f);
            _txtInput.BorderStyle = BorderStyle.FixedSingle;

            top.Controls.Add(_txtInput);
            top.Controls.Add(lbl);
            top.Controls.Add(right);

            // ---- 中部画廊(卡片网格) ----
            Panel mid = new Panel();
            mid.Dock = DockStyle.Fill;

            _gallery = new FlowLayoutPanel();
            _gallery.Dock = DockStyle.Fill;
            _gallery.AutoScroll = true;
            _gallery.WrapContents = true;
            _gallery.BackColor = Color.FromArgb(243, 245, 249);
            _gallery.Padding = new Padding(10);
            // Reflows the cards whenever the gallery is resized.
            _gallery.ClientSizeChanged += delegate { LayoutCards(); };

            _emptyHint = new Label();
            _emptyHint.Dock = DockStyle.Fill;
            _emptyHint.TextAlign = ContentAlignment.MiddleCenter;
            _emptyHint.ForeColor = Color.FromArgb(150, 157, 170);
            _emptyHint.Font = new Font("Microsoft YaHei", 12f);
            _emptyHint.BackColor = Color.FromArgb(243, 245, 249);
            _emptyHint.Text = "在上方输入内容,点击“生成条形码”";

            mid.Controls.Add(_gallery);
            mid.Controls.Add(_emptyHint);
            // The hint lies on top of the gallery; UpdateCount shows it only while _items is
            // empty.
            _emptyHint.BringToFront();

            // ---- 底部操作栏 ----
            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 54;
            bottom.Padding = new Padding(8, 10, 8, 10);
            bottom.BackColor = Color.FromArgb(245, 247, 251);

            bottom.Controls.Add(MakeBtn("全选", delegate { SetAllChecked(true); }));
            bottom.Controls.Add(MakeBtn("反选", delegate { InvertChecked(); }));
            bottom.Controls.Add(MakeBtn("删除选中", delegate { RemoveSelected(true); }));
            bottom.Controls.Add(MakeBtn("保留选中", delegate { RemoveSelected(false); }));
            bottom.Controls.Add(MakeBtn("复制内容", delegate { CopyContent(); }));
            bottom.Controls.Add(MakeBtn("单个播放", delegate { OnPlay(); }));
            bottom.Controls.Add(MakeBtn("打印", delegate { OnPrint(); }));

            // Docked controls take space in reverse z-order. Bringing the Fill panel to the front
            // makes it lay out last, so it gets only the area left by the top, bottom and status
            // bars.
            Controls.Add(top);
            Controls.Add(bottom);
            Controls.Add(status);
            Controls.Add(mid);
            mid.BringToFront();
            // Runs last, because it needs _countLabel and _emptyHint to exist.
            UpdateCount();
        }

        private Button MakeBtn(string text, EventHandler onClick)
        {
            Button b = new Button();
            b.Text = text;
            b.Size = new Size(96, 34);
            b.Margin = new Padding(4, 0, 4, 0);
            b.FlatStyle = FlatStyle.System;
            b.Click += onClick;
            return b;
        }

        // ---- 工具方法 ----

        private List<BarcodeCard> Cards()
        {
            // Returns a snapshot list in gallery order, skipping any non-card control. Because it
            // is a copy, callers can remove controls while looping over it.
            List<BarcodeCard> list = new List<BarcodeCard>();
            foreach (Control c in _gallery.Controls)
                if (c is BarcodeCard card) list.Add(card);
            return list;
        }

        private void SetAllChecked(bool val)
        {
            foreach (BarcodeCard c in Cards()) c.Checked = val;
        }

        private void InvertChecked()
        {
            foreach (BarcodeCard c in Cards()) c.Checked = !c.Checked;
        }

        private void Renumber()
        {
            // Numbering is 1-based and follows gallery order, so it is rerun after every add or
            // remove.
            int i = 1;
            foreach (BarcodeCard c in Cards()) c.Index = i++;
        }

        // 把卡片按列数填满容器:卡片变大且铺满整行,避免右侧大片灰色空白
        private void LayoutCards()
        {
            if (_gallery == null || _layouting) return;
            int avail = _gallery.ClientSize.Width - _gallery.Padding.Horizontal;
            // If the gallery is narrower than one card, one column of minimum-width cards is still
            // produced.
            if (avail < MinCardW) avail = MinCardW;

            // Example: client width 1000 and padding 20 give avail = 980. Then cols = 980 / 452 =
            // 2, and w = 980 / 2 - 12 = 478, which stays inside the 440–520 range.
            int cols = Math.Max(1, avail / (MinCardW + CardMargin * 2));
            int w = avail / cols - CardMargin * 2;         // 每列宽度:容器宽度平均分配
            if (w < MinCardW) w = MinCardW;
            // Caps the width so cards do not stretch on very wide screens; in that case the row
            // may not fill the whole width.
            if (w > 520) w = 520;
            int h = 132;

            _layouting = true;
            _gallery.SuspendLayout();
            foreach (BarcodeCard c in Cards())
            {
                c.Margin = new Padding(CardMargin);
                c.Size = new Size(w, h);
            }
            _gallery.ResumeLayout();

            int bottom = 0;
            foreach (Control c in _gallery.Controls)
                if (c.Visible && c.Bottom > bottom) bottom = c.Bottom;
            // The scrollable height reaches the lowest visible child plus 16 pixels, so the last
            // row can be scrolled fully into view. It is zero when there are no children.
            _gallery.AutoScrollMinSize = new Size(0, bottom > 0 ? bottom + 16 : 0);
            _layouting = false;
        }

        private List<BarcodeItem> GetChecked()
        {
            List<BarcodeItem> list = new List<BarcodeItem>();
            foreach (BarcodeCard c in Cards())
                if (c.Checked) list.Add(c.Item);
            return list;
        }

        private List<BarcodeItem> GatherTargets()
        {
            List<BarcodeItem> items = GetChecked();
            // Actions work on the checked cards, or on every item when nothing is checked.
            if (items.Count > 0) return items;
            return new List<BarcodeItem>(_items);
        }

        private void UpdateCount()
        {
            int checkedCount = GetChecked().Count;
            // Shows the total, plus the checked count only when that count is above zero.
            _countLabel.Text = "共 " + _items.Count + " 条" + (checkedCount > 0 ? ",已选 " + checkedCount : "");
            _emptyHint.Visible = _items.Count == 0;
        }

        private void RemoveSelected(bool removeChecked)
        {
            _gallery.SuspendLayout();
            foreach (BarcodeCard c in Cards())
            {
                // true deletes the checked cards; false keeps them by deleting the unchecked ones.
                // Keeping with nothing checked removes every card.
                bool target = removeChecked ? c.Checked : !c.Checked;
                if (target)
                {
                    _items.Remove(c.Item);
                    _gallery.Controls.Remove(c);
                    c.Dispose();
                }
            }
            _gallery.ResumeLayout();
            Renumber();
            LayoutCards();
            UpdateCount();
            // Rewrites the input box so it lists exactly the remaining cards.
            SyncInputFromCards();
        }

        private void SyncInputFromCards()
        {
            List<string> contents = new List<string>();
            foreach (BarcodeCard c in Cards()) contents.Add(c.Item.Content);
            _txtInput.Text = string.Join("\r\n", contents.ToArray());
        }

        private void ClearAll()
        {
            // Returns without asking when there is nothing to clear.
            if (_items.Count == 0 && _txtInput.Text.Length == 0) return;
            DialogResult r = MessageBox.Show(this, "确定清空全部条码和输入内容?此操作不可恢复。",
                "清空数据", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            _gallery.SuspendLayout();
            foreach (BarcodeCard c in Cards())
            {
                _gallery.Controls.Remove(c);
                c.Dispose();
            }
            _gallery.ResumeLayout();
            _items.Clear();
            _txtInput.Clear();
            UpdateCount();
            _statusLabel.Text = "已清空";
        }

        private void CopyContent()
        {
            List<BarcodeItem> targets = GatherTargets();
            if (targets.Count == 0) { Info("没有可复制的内容"); return; }
            List<string> lines = new List<string>();
            foreach (BarcodeItem it in targets) lines.Add(it.Content);
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard, so the
                // error is reported instead of crashing.
                Clipboard.SetText(string.Join("\r\n", lines.ToArray()));
                _statusLabel.Text = "已复制 " + targets.Count + " 条内容到剪贴板";
            }
            catch (Exception ex)
            {
                Info("复制失败:" + ex.Message);
            }
        }

        private void OnPlay()
        {
            List<BarcodeItem> targets = GatherTargets();
            if (targets.Count == 0) { Info("请先生成条形码"); return; }
            using (PlayerForm f = new PlayerForm(targets))
            {
                f.ShowDialog(this);
            }
        }

        private void Info(string msg)
        {
            MessageBox.Show(this, msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---- 生成 ----
        private void OnGenerate()
        {
            // Normalizes CRLF to LF before splitting, and skips lines that are blank after
            // trimming. "A1\r\n\r\n B2 " yields A1 and B2. New cards are appended to any existing
            // ones.
            string[] raw = _txtInput.Text.Replace("\r\n", "\n").Split('\n');
            List<string> contents = new List<string>();
            foreach (string s in raw)
            {
                string t = s.Trim();
                if (t.Length > 0) contents.Add(t);
            }
            if (contents.Count == 0) { Info("请输入条码内容(每行一条)"); return; }

            Cursor.Current = Cursors.WaitCursor;
            // A blocking network call on the UI thread; the wait cursor covers it. Every early
            // return below resets the cursor.
            ApiResult st = ApiClient.CheckStatus();
            if (!st.Reachable)
            {
                // When the server is unreachable and FailClosed is off, generation goes ahead and
                // the status label is left unchanged.
                if (AppConfig.FailClosed)
                {
                    Cursor.Current = Cursors.Default;
                    _statusLabel.Text = "离线:无法连接服务端";
                    Info("无法连接服务端,已禁止生成条形码。\r\n如需离线使用,请在 client.ini 中设置 FailClosed=false。");
                    return;
                }
            }
            else
            {
                // A ban or a disabled service stops generation before any card is made.
                if (st.Banned) { _banned = true; _banReason = st.BanReason; Cursor.Current = Cursors.Default; _statusLabel.Text = "本设备已被封禁"; ShowBanned(); return; }
                if (!st.Enabled) { Cursor.Current = Cursors.Default; _statusLabel.Text = "服务端已停用"; Info("服务端已停用,暂停生成条形码。"); return; }
                _banned = false; _statusLabel.Text = "运行中";
            }

            List<string> bad = new List<string>();
            List<string> ok = new List<string>();
            _gallery.SuspendLayout();
            foreach (string c in contents)
            {
                // Lines that fail validation, or that make Encode throw, are collected in bad
                // together with the reason. The remaining lines still go through.
                if (!Code128.IsValid(c)) { bad.Add(c); continue; }
                try
                {
                    string widths = Code128.Encode(c);
                    BarcodeItem item = new BarcodeItem(c, widths);
                    _items.Add(item);
                    AddCard(item);
                    ok.Add(c);
                }
                catch (Exception ex) { bad.Add(c + " (" + ex.Message + ")"); }
            }
            _gallery.ResumeLayout();
            // Numbering, sizing and counts are updated once after the whole batch, while layout is
            // suspended.
            Renumber();
            LayoutCards();
            UpdateCount();
            Cursor.Current = Cursors.Default;

            // Only the successful contents are logged.
            if (ok.Count > 0) { _statusLabel.Text = "已生成 " + ok.Count + " 条"; LogAsync(ok); }
            if (bad.Count > 0)
                Info("有 " + bad.Count + " 条内容无法生成(仅支持可见 ASCII 字符):\r\n" + string.Join("\r\n", bad.ToArray()));
        }

        private void AddCard(BarcodeItem item)
        {
            BarcodeCard card = new BarcodeCard(item);
            // Keeps the count label in step with checkbox clicks. Sizing is left to LayoutCards.
            card.CheckedChanged += delegate { UpdateCount(); };
            _gallery.Controls.Add(card);
        }

        private void LogAsync(List<string> okContents)
        {
            // The count and the joined text are captured before queueing, so the worker never
            // touches the list. Any exception from the log call is swallowed, so a logging failure
            // never reaches the UI.
            int qty = okContents.Count;
            string content = string.Join("\n", okContents.ToArray());
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { ApiClient.Log(qty, content); } catch { }
            });
        }

        // ---- 服务端状态 ----
        private void RefreshStatusAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                ApiResult st = ApiClient.CheckStatus();
                // BeginInvoke throws if the form's handle is gone; that case is ignored.
                try { BeginInvoke((MethodInvoker)delegate { ApplyStatus(st); }); } catch { }
            });
        }

        private void ApplyStatus(ApiResult st)
        {
            // Checked in order: unreachable, then a failed response shown as a key error, and only
            // then the ban, enabled and update fields.
            if (!st.Reachable) _statusLabel.Text = "离线:无法连接服务端";
            else if (!st.Ok) _statusLabel.Text = "服务端密钥错误";
            else
            {
                _banned = st.Banned; _banReason = st.BanReason;
                if (st.Banned) { _statusLabel.Text = "本设备已被封禁"; ShowBanned(); }
                else _statusLabel.Text = st.Enabled ? "运行中" : "服务端已停用";
                if (st.HasUpdate)
                {
                    string notes = string.IsNullOrEmpty(st.VersionNotes) ? "有新版本可用。" : st.VersionNotes;
                    // The update prompt can appear even after the ban dialog closes, because both
                    // checks run in sequence.
                    using (UpdateForm uf = new UpdateForm(st.LatestVersion, notes, st.VersionUrl)) { uf.ShowDialog(this); }
                }
            }
        }

        private void ShowBanned()
        {
            // A Markdown heading followed by the reason, or a default sentence when the reason is
            // empty.
            string md = string.IsNullOrEmpty(_banReason) ? "# 本设备已被封禁\n\n该设备已被管理员禁止生成条形码。" : "# 本设备已被封禁\n\n" + _banReason;
            using (MarkdownDialog dlg = new MarkdownDialog("设备已被封禁", md, null, null)) { dlg.ShowDialog(this); }
        }

        // ---- 公告 ----
        private void LoadAnnouncementsAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                AnnouncementsResult r = ApiClient.GetAnnouncements();
                // On failure, the list and the label are left as they were.
                if (r.Reachable && r.Ok)
                {
                    try { BeginInvoke((MethodInvoker)delegate { OnAnnouncements(r.Items); }); } catch { }
                }
            });
        }

        private void OnAnnouncements(List<Announcement> items)
        {
            _announcements = items;
            int unseen = 0;
            // The link shows the unseen count in red until the pop-ups below have been shown.
            foreach (Announcement ann in items) { if (ann.Unseen) unseen++; }
            _annLabel.Text = unseen > 0 ? "📢 公告 (" + unseen + ")" : "📢 公告";
            _annLabel.ForeColor = unseen > 0 ? Color.FromArgb(224, 49, 49) : Color.FromArgb(79, 110, 247);

            foreach (Announcement ann in items)
            {
                // Each unseen announcement opens in its own modal dialog, one after another, and
                // is then marked seen on a pool thread and locally.
                if (!ann.Unseen) continue;
                string md = "# " + ann.Title + "\n\n" + ann.Content;
                using (MarkdownDialog dlg = new MarkdownDialog("公告", md, null, null))
                {
                    dlg.ShowDialog(this);
                }
                // Copies the id, so the queued delegate captures a plain int rather than the
                // announcement object.
                int id = ann.Id;
                ThreadPool.QueueUserWorkItem(delegate { ApiClient.MarkSeen(id); });
                ann.Unseen = false;
            }
            // 弹完未读公告后恢复单个公告按钮样式
            _annLabel.Text = "📢 公告";
            _annLabel.ForeColor = Color.FromArgb(79, 110, 247);
        }

        private void ShowAllAnnouncements()
        {
            if (_announcements == null || _announcements.Count == 0) { Info("暂无公告"); return; }
            using (AnnouncementsForm af = new AnnouncementsForm(_announcements))
            {
                af.ShowDialog(this);
            }
        }

        // ---- 打印 ----
        private void OnPrint()
        {
            List<BarcodeItem> targets = GatherTargets();
            if (targets.Count == 0) { Info("请先生成条形码"); return; }
            // A snapshot, so the pages print the items chosen at this moment.
            _printList = targets;

            PrintDocument doc = new PrintDocument();
            doc.DocumentName = "大阳条形码";
            doc.DefaultPageSettings.Margins = new Margins(40, 40, 45, 45);
            // Preview rendering and the actual print each run the document from the start, so the
            // index is reset every time.
            doc.BeginPrint += delegate { _printIndex = 0; };
            doc.PrintPage += PrintPage;

            PrintPreviewDialog pd = new PrintPreviewDialog();
            pd.Document = doc;
            pd.Width = 920;
            pd.Height = 720;
            pd.StartPosition = FormStartPosition.CenterParent;
            try { pd.ShowDialog(this); }
            catch (Exception ex) { Info("打印失败:" + ex.Message); }
            finally { pd.Dispose(); doc.Dispose(); }
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.PageUnit = GraphicsUnit.Pixel;
            float dpiX = g.DpiX;
            float dpiY = g.DpiY;
            float scale = dpiX / 100f;

            // MarginBounds is in hundredths of an inch and the page unit is pixels. At 600 dpi, a
            // margin of 40 becomes 40 / 100 * 600 = 240 pixels; scale converts the small offsets
            // the same way.
            RectangleF area = new RectangleF(
                e.MarginBounds.Left / 100f * dpiX,
                e.MarginBounds.Top / 100f * dpiY,
                e.MarginBounds.Width / 100f * dpiX,
                e.MarginBounds.Height / 100f * dpiY);

            // 24 cells per page, filled row by row. The fifth item (count 4) goes to column 1, row
            // 1.
            int cols = 3, rows = 8, perPage = cols * rows;
            float cellW = area.Width / cols;
            float cellH = area.Height / rows;

            Font font = new Font("Consolas", 8f, FontStyle.Bold);
            Pen borderPen = new Pen(Color.FromArgb(220, 220, 220));

            int count = 0;
            while (count < perPage && _printIndex < _printList.Count)
            {
                int col = count % cols;
                int row = count / cols;
                float x = area.Left + col * cellW;
                float y = area.Top + row * cellH;

                g.DrawRectangle(borderPen, x + 2 * scale, y + 2 * scale, cellW - 4 * scale, cellH - 4 * scale);

                using (var nb = new SolidBrush(Color.FromArgb(130, 130, 130)))
                {
                    // The number is the position in the print list, not the card's on-screen
                    // index.
                    g.DrawString((_printIndex + 1).ToString(), font, nb, x + 7 * scale, y + 6 * scale);
                }

                // The barcode sits inside the cell, with 2.5% side padding, 8% at the top and 14%
                // at the bottom to leave room for the text.
                float pad = cellW * 0.025f;
                float topPad = cellH * 0.08f;
                float botPad = cellH * 0.14f;
                RectangleF bcRect = new RectangleF(x + pad, y + topPad, cellW - 2 * pad, cellH - topPad - botPad);
                // A drawing failure leaves that cell empty, and the following items still print.
                try
                {
                    BarcodeItem item = _printList[_printIndex];
                    BarcodeRenderer.DrawToWidths(g, item.Widths, item.Content, bcRect, true, font, Brushes.Black, Brushes.Black, 0);
                }
                catch { }

                _printIndex++;
                count++;
            }
            font.Dispose();
            borderPen.Dispose();
            // With 30 items, page one prints items 1–24 and page two prints items 25–30.
            e.HasMorePages = _printIndex < _printList.Count;
        }
    }
}
