/*
 * Renders a small Markdown subset into a RichTextBox and wraps it in a modal dialog.
 * MarkdownRender.Apply walks the text line by line and picks a block style from each line's
 * prefix. It passes the line body to AppendInline, which splits it into formatted runs. Every run
 * is written through AppendRun, which sets the format at the end of the box before appending.
 * MarkdownDialog builds the form layout, defers Apply to the Load event, and can add a second
 * button that opens a given URL.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace CalraRa
{
    // 轻量 Markdown 渲染(覆盖日常用到的:标题/加粗/斜体/代码/链接/列表/引用/分隔线)
    public static class MarkdownRender
    {
        /// <summary>
        /// Resets the box first, so calling Apply again replaces the content instead of adding to
        /// it.
        /// </summary>
        public static void Apply(RichTextBox rtb, string md)
        {
            rtb.Clear();
            rtb.ReadOnly = true;
            rtb.BackColor = Color.White;
            rtb.BorderStyle = BorderStyle.None;
            rtb.DetectUrls = true;

            if (md == null) md = "";
            // Line endings are normalised before splitting, so CRLF input does not leave a stray
            // \r at the end of every line.
            md = md.Replace("\r\n", "\n");
            string[] lines = md.Split('\n');

            const float bodySize = 10f;
            string bodyFamily = "Microsoft YaHei";

            // Each line is tested in a fixed order: rule, level-3/2/1 heading, quote, bullet, then
            // plain text. The first match wins and ends the line with its own newline. An empty
            // line falls through to plain text, writes only a newline and so keeps blank-line
            // spacing.
            foreach (string line in lines)
            {
                string trimmed = line.TrimEnd();

                // Only trailing whitespace is ignored, so an indented " ---" is rendered as plain
                // text rather than as a rule.
                if (trimmed == "---" || trimmed == "***")
                {
                    AppendRun(rtb, "──────────────\n", new Font(bodyFamily, bodySize), Color.Silver);
                    continue;
                }
                // Headings and quotes need the marker at column 0 followed by a space, so "#Title"
                // or an indented "# Title" stays plain text. Sizes grow as the level drops: 11, 13
                // and 15 points for ###, ## and #.
                if (line.StartsWith("### "))
                {
                    AppendInline(rtb, line.Substring(4), new Font(bodyFamily, bodySize + 1, FontStyle.Bold), Color.FromArgb(40, 46, 58));
                    rtb.AppendText("\n");
                    continue;
                }
                if (line.StartsWith("## "))
                {
                    AppendInline(rtb, line.Substring(3), new Font(bodyFamily, bodySize + 3, FontStyle.Bold), Color.FromArgb(31, 39, 51));
                    rtb.AppendText("\n");
                    continue;
                }
                if (line.StartsWith("# "))
                {
                    AppendInline(rtb, line.Substring(2), new Font(bodyFamily, bodySize + 5, FontStyle.Bold), Color.FromArgb(31, 39, 51));
                    rtb.AppendText("\n");
                    continue;
                }
                if (line.StartsWith("> "))
                {
                    // The quote marker is replaced by two spaces of indent, and the body is drawn
                    // in grey italics.
                    AppendInline(rtb, "  " + line.Substring(2), new Font(bodyFamily, bodySize, FontStyle.Italic), Color.Gray);
                    rtb.AppendText("\n");
                    continue;
                }
                // Unlike headings, bullets may be indented. Leading whitespace is trimmed, and
                // both "- " and "* " become the same fixed bullet glyph, so nesting depth is lost.
                string trimmedLine = line.TrimStart();
                if (trimmedLine.StartsWith("- ") || trimmedLine.StartsWith("* "))
                {
                    AppendRun(rtb, "   • ", new Font(bodyFamily, bodySize), Color.FromArgb(60, 66, 78));
                    AppendInline(rtb, trimmedLine.Substring(2), new Font(bodyFamily, bodySize), Color.FromArgb(60, 66, 78));
                    rtb.AppendText("\n");
                    continue;
                }

                AppendInline(rtb, line, new Font(bodyFamily, bodySize), Color.FromArgb(55, 61, 73));
                rtb.AppendText("\n");
            }

            // Moves the caret to the start so the box shows the top of the document instead of the
            // last appended line.
            rtb.SelectionStart = 0;
            rtb.ScrollToCaret();
        }

        // 处理行内 Markdown:代码、加粗、斜体、链接
        private static void AppendInline(RichTextBox rtb, string text, Font baseFont, Color baseColor)
        {
            // Scans the text left to right with index i. At each position it tries inline code,
            // bold, italic and link in that order, and if none of them closes it writes plain text
            // up to the next marker. An unclosed marker comes out as a literal. For "a`b", "a" is
            // written first; the backtick finds no partner and NextMarker(text, 1) returns 2, so
            // "`" is written alone, followed by "b".
            int i = 0;
            int n = text.Length;
            while (i < n)
            {
                // 行内代码 `x`
                if (text[i] == '`')
                {
                    // A code span keeps the size of the base font but uses a monospaced font. An
                    // empty pair `` gives an empty run, which AppendRun drops.
                    int j = text.IndexOf('`', i + 1);
                    if (j > i)
                    {
                        AppendRun(rtb, text.Substring(i + 1, j - i - 1), new Font("Consolas", baseFont.Size), Color.FromArgb(199, 37, 78));
                        i = j + 1;
                        continue;
                    }
                }
                // 加粗 **x**
                if (i + 1 < n && text[i] == '*' && text[i + 1] == '*')
                {
                    // Bold is tried before italic so that "**" is not read as two italic markers.
                    // When no closing "**" exists, the italic check below matches the second star
                    // at i + 1, so an unclosed "**" yields an empty run and both stars vanish from
                    // the output.
                    int j = text.IndexOf("**", i + 2);
                    if (j > i)
                    {
                        AppendRun(rtb, text.Substring(i + 2, j - i - 2), new Font(baseFont, FontStyle.Bold), baseColor);
                        i = j + 2;
                        continue;
                    }
                }
                // 斜体 *x*
                if (text[i] == '*')
                {
                    // Italic closes at the next single star. For "*a**b*", "a" closes at index 2
                    // and "b" is then read as a second italic span.
                    int j = text.IndexOf('*', i + 1);
                    if (j > i)
                    {
                        AppendRun(rtb, text.Substring(i + 1, j - i - 1), new Font(baseFont, FontStyle.Italic), baseColor);
                        i = j + 1;
                        continue;
                    }
                }
                // 链接 [text](url)
                if (text[i] == '[')
                {
                    // A link needs "]" immediately followed by "(" and a later ")"; otherwise the
                    // bracket falls through to plain text. Both label and URL are written, each
                    // followed by a space. "[docs](x)" gives an underlined "docs " and then "x "
                    // one point smaller, and DetectUrls from Apply can make that visible URL
                    // clickable.
                    int close1 = text.IndexOf(']', i + 1);
                    int open2 = close1 >= 0 && close1 + 1 < n && text[close1 + 1] == '(' ? close1 + 1 : -1;
                    if (open2 >= 0)
                    {
                        int close2 = text.IndexOf(')', open2 + 1);
                        if (close2 > open2)
                        {
                            string txt = text.Substring(i + 1, close1 - i - 1);
                            string url = text.Substring(open2 + 1, close2 - open2 - 1);
                            AppendRun(rtb, txt + " ", new Font(baseFont, FontStyle.Underline), Color.FromArgb(79, 110, 247));
                            AppendRun(rtb, url + " ", new Font(baseFont.FontFamily, baseFont.Size - 1), Color.FromArgb(79, 110, 247));
                            i = close2 + 1;
                            continue;
                        }
                    }
                }
                // 普通字符累积
                int next = NextMarker(text, i);
                string run = text.Substring(i, next - i);
                AppendRun(rtb, run, baseFont, baseColor);
                i = next;
            }
        }

        /// <summary>
        /// Returns the index of the next backtick, star or bracket at or after from. When that
        /// marker sits at from itself, it returns from + 1 so a marker that failed to pair is
        /// consumed as one literal character. With no marker left it returns the string length.
        /// </summary>
        private static int NextMarker(string s, int from)
        {
            for (int k = from; k < s.Length; k++)
            {
                char c = s[k];
                if (c == '`' || c == '*' || c == '[') return k > from ? k : k + 1;
            }
            return s.Length;
        }

        /// <summary>
        /// Empty runs are skipped. A zero-length selection is placed at the end and given the font
        /// and colour before AppendText, so the new text takes that format; the format must be set
        /// before the append.
        /// </summary>
        private static void AppendRun(RichTextBox rtb, string text, Font font, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            int start = rtb.TextLength;
            rtb.SelectionStart = start;
            rtb.SelectionLength = 0;
            rtb.SelectionFont = font;
            rtb.SelectionColor = color;
            rtb.AppendText(text);
        }
    }

    // ===== 模态 Markdown 弹窗(用于版本信息 / 更新通知)=====
    public class MarkdownDialog : Form
    {
        // 正文框,公告列表窗口切换公告时重绘其内容
        protected readonly RichTextBox _body;

        /// <summary>
        /// Builds a dialog whose body box fills a padded content panel, with a bottom bar for the
        /// buttons. The action button is added only when both actionText and actionUrl are
        /// non-empty. Clicking it, or a link in the body, passes the text to Process.Start, and any
        /// failure is silently ignored.
        /// </summary>
        public MarkdownDialog(string title, string markdown, string actionText, string actionUrl)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 420);
            MinimumSize = new Size(380, 280);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);
            ShowInTaskbar = false;
            MaximizeBox = false;

            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White
            };
            _body = rtb;
            rtb.LinkClicked += (s, e) =>
            {
                try { Process.Start(e.LinkText); } catch { }
            };

            var contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 16, 18, 8)
            };
            contentPanel.Controls.Add(rtb);

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(12, 9, 12, 9)
            };
            var btnClose = new Button
            {
                Text = "关闭",
                Dock = DockStyle.Right,
                Width = 90,
                FlatStyle = FlatStyle.System
            };
            btnClose.Click += (s, e) => Close();
            bottom.Controls.Add(btnClose);

            if (!string.IsNullOrEmpty(actionText) && !string.IsNullOrEmpty(actionUrl))
            {
                // 用一个不可用的 Right 按钮占位 10px,避免「立即升级」紧贴「关闭」
                var gap = new Button
                {
                    Dock = DockStyle.Right,
                    Width = 10,
                    Enabled = false,
                    FlatStyle = FlatStyle.Flat
                };
                gap.FlatAppearance.BorderSize = 0;
                gap.BackColor = Color.Transparent;
                bottom.Controls.Add(gap);

                var btnAction = new Button
                {
                    Text = actionText,
                    Dock = DockStyle.Right,
                    Width = 120,
                    BackColor = Color.FromArgb(79, 110, 247),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                btnAction.FlatAppearance.BorderSize = 0;
                btnAction.Click += (s, e) =>
                {
                    try { Process.Start(actionUrl); } catch { }
                };
                bottom.Controls.Add(btnAction);
            }

            Controls.Add(contentPanel);
            Controls.Add(bottom);
            // The Fill panel is brought to the front so docking lays it out after the Bottom bar
            // and it takes only the space that remains.
            contentPanel.BringToFront();

            // 句柄建好后再渲染:Mono 的 RichTextBox 在此之前会丢掉文字格式
            Load += (s, e) => MarkdownRender.Apply(rtb, markdown);
        }
    }
}
