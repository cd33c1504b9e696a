/*
 * A clickable gallery tile for one generated barcode: it paints its 1-based position, a checkbox
 * glyph and the barcode, and toggles its checked state on click. The Checked setter redraws the
 * tile and raises CheckedChanged only on a real change, so the owner can keep counts and selection
 * in step. The text-under-barcode switch is one static flag shared by every card, so each card
 * only picks it up when it next repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalraRa
{
    // 画廊中的条码卡片:左上角序号,右上角勾选框,点击卡片切换勾选
    public class BarcodeCard : Control
    {
        // 所有卡片共用,由主窗口“条码下方显示文字”复选框设置
        public static bool ShowText = true;

        /// <summary>
        /// Display number drawn as "#n"; set by the owner and repainted on change.
        /// </summary>
        private int _index;
        private bool _checked;
        private readonly Font _numberFont = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
        private readonly Font _textFont = new Font("Consolas", 10f);

        public event EventHandler CheckedChanged;

        public BarcodeCard(BarcodeItem item)
        {
            Item = item;
            DoubleBuffered = true;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
        }

        public BarcodeItem Item { get; private set; }

        public int Index
        {
            get { return _index; }
            set { _index = value; Invalidate(); }
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Returning early on no change keeps CheckedChanged from firing for redundant
                // sets, e.g. select-all on cards that are already checked.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A click goes through the property, so mouse clicks and programmatic clicks raise the
            // same event.
            Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color accent = Color.FromArgb(79, 110, 247);
            g.Clear(_checked ? Color.FromArgb(236, 240, 254) : Color.White);
            using (Pen border = new Pen(_checked ? accent : Color.FromArgb(219, 223, 231), _checked ? 2f : 1f))
            {
                // Inset by one pixel with Width-3/Height-3, so the 2-pixel checked border stays
                // inside the control.
                g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
            }

            using (Brush nb = new SolidBrush(Color.FromArgb(130, 137, 150)))
            {
                g.DrawString("#" + _index, _numberFont, nb, 8, 6);
            }

            // 16-pixel box placed 10 px from the right edge on the same row as the number, above
            // the barcode area.
            Rectangle box = new Rectangle(Width - 26, 8, 16, 16);
            ControlPaint.DrawCheckBox(g, box, _checked ? ButtonState.Checked | ButtonState.Flat : ButtonState.Normal | ButtonState.Flat);

            // 条码两侧各留 10 个模块的静区,保证扫描枪可识读
            RectangleF area = new RectangleF(3, 30, Width - 6, Height - 40);
            BarcodeRenderer.DrawToWidths(g, Item.Widths, Item.Content, area, ShowText, _textFont, Brushes.Black, Brushes.Black, 10);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Both fonts belong to this card, so they are freed along with the control.
                _numberFont.Dispose();
                _textFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
