/*
 * Shows a list of barcode items one at a time and cycles through them automatically. A Timer calls
 * Show(1) on each tick. Show wraps the index and calls Render, which updates both labels and
 * invalidates the canvas, and the canvas's Paint handler draws the current item. Playback starts
 * as soon as the form is built, the speed box sets the tick interval in milliseconds, and the
 * previous/next buttons stop playback before stepping.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalraRa
{
    // 条形码播放窗口:带“速度(ms)”输入框
    public class PlayerForm : Form
    {
        /// <summary>
        /// The list is used as passed in. _index has to stay within 0..Count-1, and Show maintains
        /// that.
        /// </summary>
        private readonly List<BarcodeItem> _items;
        private int _index;
        private readonly Timer _timer;
        /// <summary>
        /// Mirrors whether the timer is running; TogglePlay and Stop keep this flag, the button
        /// caption and the timer in step.
        /// </summary>
        private bool _playing;
        private readonly DrawCanvas _canvas;
        private readonly Label _lblInfo;
        private readonly Label _lblContent;
        private readonly NumericUpDown _numSpeed;
        private readonly Button _btnPlay;

        public PlayerForm(List<BarcodeItem> items)
        {
            _items = items;
            _index = 0;

            Text = "条形码播放";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 460);
            MinimumSize = new Size(520, 420);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);

            // Uses the executable's own icon when it can be read; on failure the default icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _canvas = new DrawCanvas();
            _canvas.Dock = DockStyle.Fill;
            _canvas.Paint += CanvasPaint;
            Controls.Add(_canvas);

            // 内容文字(如条码值)
            _lblContent = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 13f, FontStyle.Bold)
            };
            Controls.Add(_lblContent);

            // 底部控制区
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(245, 247, 251) };
            Controls.Add(panel);

            _lblInfo = new Label { AutoSize = true, Location = new Point(16, 20) };
            panel.Controls.Add(_lblInfo);

            var btnPrev = MakeButton("上一个", 110);
            btnPrev.Click += (s, e) => { Stop(); Show(-1); };
            panel.Controls.Add(btnPrev);

            _btnPlay = MakeButton("暂停", 190);
            _btnPlay.Click += (s, e) => TogglePlay();
            panel.Controls.Add(_btnPlay);

            var btnNext = MakeButton("下一个", 270);
            btnNext.Click += (s, e) => { Stop(); Show(1); };
            panel.Controls.Add(btnNext);

            // 速度输入:间隔时间(ms)
            var lblSpeed = new Label { Text = "速度(ms):", AutoSize = true, Location = new Point(370, 20) };
            panel.Controls.Add(lblSpeed);

            // Speed is limited to 100–5000 ms in 100 ms steps. The ValueChanged handler is
            // attached only after the initial Value is set, because _timer is still null at that
            // point and an earlier event would fail on it.
            _numSpeed = new NumericUpDown();
            _numSpeed.Minimum = 100;
            _numSpeed.Maximum = 5000;
            _numSpeed.Increment = 100;
            _numSpeed.Value = 800;
            _numSpeed.Location = new Point(445, 18);
            _numSpeed.Width = 70;
            _numSpeed.ValueChanged += (s, e) => { _timer.Interval = (int)_numSpeed.Value; };
            panel.Controls.Add(_numSpeed);

            var btnClose = MakeButton("关闭", 530);
            btnClose.Click += (s, e) => Close();
            panel.Controls.Add(btnClose);

            _timer = new Timer();
            _timer.Interval = (int)_numSpeed.Value;
            _timer.Tick += (s, e) => Show(1);

            // Render shows the first item, then TogglePlay flips _playing from false to true and
            // starts the timer. That is why the play button was created with the pause caption.
            Render();
            TogglePlay();
        }

        private Button MakeButton(string text, int x)
        {
            return new Button { Text = text, Location = new Point(x, 14), Size = new Size(72, 30), FlatStyle = FlatStyle.System };
        }

        private void TogglePlay()
        {
            _playing = !_playing;
            if (_playing)
            {
                _btnPlay.Text = "暂停";
                _timer.Interval = (int)_numSpeed.Value;
                _timer.Start();
            }
            else
            {
                _btnPlay.Text = "播放";
                _timer.Stop();
            }
        }

        private void Stop()
        {
            _playing = false;
            _btnPlay.Text = "播放";
            _timer.Stop();
        }

        private void Show(int delta)
        {
            if (_items.Count == 0) return;
            // Wraps in both directions. With 3 items, index 0 and delta -1 gives -1 % 3 = -1,
            // which is corrected to 2; index 2 and delta 1 gives 0. An empty list is left
            // untouched.
            _index = (_index + delta) % _items.Count;
            if (_index < 0) _index += _items.Count;
            Render();
        }

        private void Render()
        {
            if (_items.Count == 0)
            {
                _lblContent.Text = "(无内容)";
                _lblInfo.Text = "0 / 0";
                _canvas.Invalidate();
                return;
            }
            var item = _items[_index];
            _lblContent.Text = item.Content;
            _lblInfo.Text = (_index + 1) + " / " + _items.Count;
            _canvas.Invalidate();
        }

        private void CanvasPaint(object sender, PaintEventArgs e)
        {
            // Draws into the canvas client area minus a 28-pixel margin on every side, which can
            // give a negative size on a very small canvas. Any exception from drawing is
            // swallowed, leaving the canvas blank for that item.
            if (_items.Count == 0) return;
            var item = _items[_index];
            Rectangle area = _canvas.ClientRectangle;
            float pad = 28f;
            RectangleF draw = new RectangleF(area.Left + pad, area.Top + pad, area.Width - 2 * pad, area.Height - 2 * pad);
            try
            {
                BarcodeRenderer.DrawToWidths(e.Graphics, item.Widths, item.Content, draw, false, null, Brushes.Black, Brushes.Black, 0);
            }
            catch
            {
                // 这一页异常时忽略,不影响后续
            }
        }

        /// <summary>
        /// Stops and disposes the timer so that no further tick calls Show after the form has
        /// closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _timer.Stop();
            _timer.Dispose();
        }

        // 带双缓冲的画布,避免翻页闪烁
        private sealed class DrawCanvas : Panel
        {
            public DrawCanvas()
            {
                DoubleBuffered = true;
                BackColor = Color.White;
            }
        }
    }
}
