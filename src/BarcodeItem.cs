/*
 * Holds one generated barcode: its text and its digit string of alternating bar and space widths,
 * both fixed at construction.
 */
namespace CalraRa
{
    // 一条已生成的条码:内容 + Code128 条/空模块宽度串
    public class BarcodeItem
    {
        public string Content { get; private set; }
        public string Widths { get; private set; }

        public BarcodeItem(string content, string widths)
        {
            Content = content;
            Widths = widths;
        }
    }
}
