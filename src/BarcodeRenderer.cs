/*
 * Draws a barcode from a digit string of module widths, scaled to fill the given rectangle, with
 * optional centred text underneath. The width of one module is the rectangle width divided by the
 * total module count, including quiet zones on both sides. Bar heights give way to the text strip
 * when text is drawn.
 */
using System.Drawing;

namespace CalraRa
{
    // 按模块宽度串绘制条码:模块按矩形宽度缩放,可选在下方居中绘制文字
    public static class BarcodeRenderer
    {
        public static void DrawToWidths(Graphics g, string widths, string content, RectangleF rect, bool showText,
            Font font, Brush barBrush, Brush textBrush, int quietModules)
        {
            // Example: widths "211214" sum to 11; with 10 quiet modules on each side, total = 31,
            // so a 310-pixel rectangle gives a 10-pixel module.
            int total = 2 * quietModules;
            foreach (char c in widths) total += c - '0';
            // An empty widths string with no quiet zone would divide by zero, so drawing stops
            // here.
            if (total <= 0) return;
            float module = rect.Width / total;

            bool text = showText && font != null && !string.IsNullOrEmpty(content);
            float textH = text ? font.GetHeight(g) : 0f;
            // The text strip is 1.2 text heights; the bars keep at least 1 px even when the
            // rectangle is too short.
            float barH = rect.Height - (text ? textH * 1.2f : 0f);
            if (barH < 1f) barH = 1f;

            // 每个条的起止都由累计模块数算出,避免逐条累加的误差
            int pos = quietModules;
            for (int i = 0; i < widths.Length; i++)
            {
                int w = widths[i] - '0';
                // Even positions are bars and odd positions are spaces, so the string must begin
                // with a bar.
                if (i % 2 == 0)
                    g.FillRectangle(barBrush, rect.Left + pos * module, rect.Top, w * module, barH);
                pos += w;
            }

            if (text)
            {
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    // The text fills the strip below the bars; NoWrap with ellipsis keeps long
                    // content on a single line.
                    g.DrawString(content, font, textBrush, new RectangleF(rect.Left, rect.Top + barH, rect.Width, rect.Bottom - rect.Top - barH), sf);
                }
            }
        }
    }
}
