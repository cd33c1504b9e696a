/*
 * Checks that MarkdownDialog renders a small Markdown sample as styled RichTextBox text. The test
 * shows the dialog and pumps messages, compares the plain text against the expected layout, then
 * checks fonts through FontAt. FontAt selects the first occurrence of a snippet and reads its
 * SelectionFont.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalraRa.Tests
{
    public class MarkdownTests
    {
        [Fact]
        public void DialogRendersHeadingsInlineStylesListsQuotesAndRules()
        {
            Ui.Run(() =>
            {
                using (MarkdownDialog d = new MarkdownDialog("说明", "# 标题\n## 小节\n正文 **粗** *斜* `代码` [链接](http://a.b/c)\n- 项\n> 引用\n---", null, null))
                {
                    d.Show();
                    Application.DoEvents();
                    RichTextBox rtb = Ui.All<RichTextBox>(d).Single();
                    // Carriage returns are stripped before comparing. In the expected text the
                    // markers are gone, the link URL follows its label, the list item gets a "•"
                    // with indent, the quote is indented and the rule becomes a line of box
                    // characters.
                    Assert.Equal("标题\n小节\n正文 粗 斜 代码 链接 http://a.b/c \n   • 项\n  引用\n──────────────\n", rtb.Text.Replace("\r", ""));
                    // Body font is the baseline the heading sizes are compared against.
                    Font body = FontAt(rtb, "正文");
                    Assert.True(FontAt(rtb, "标题").Size > FontAt(rtb, "小节").Size);
                    Assert.True(FontAt(rtb, "小节").Size > body.Size);
                    Assert.True(FontAt(rtb, "标题").Bold);
                    Assert.True(FontAt(rtb, "粗").Bold);
                    Assert.True(FontAt(rtb, "斜").Italic);
                    Assert.Equal("Consolas", FontAt(rtb, "代码").OriginalFontName);
                    Assert.True(FontAt(rtb, "链接").Underline);
                    Assert.True(FontAt(rtb, "引用").Italic);
                    Assert.False(body.Bold || body.Italic);
                }
            });
        }

        private static Font FontAt(RichTextBox rtb, string text)
        {
            // Only the first match is selected, so each probed snippet appears once in the sample.
            rtb.Select(rtb.Text.IndexOf(text), text.Length);
            return rtb.SelectionFont;
        }
    }
}
