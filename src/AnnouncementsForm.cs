/*
 * Shows all announcements, with titles listed on the left and the selected announcement rendered
 * as Markdown in the body inherited from MarkdownDialog. List positions match the order of the
 * items passed in, so a selected index maps straight to an element of _items. The first entry is
 * selected on load, which shows it at once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalraRa
{
    // 全部公告:左侧按标题列出,右侧以 Markdown 显示选中的公告
    public class AnnouncementsForm : MarkdownDialog
    {
        /// <summary>
        /// Same order as the ListBox entries, so SelectedIndex i is _items[i]; kept for ShowItem.
        /// </summary>
        private readonly List<Announcement> _items;

        public AnnouncementsForm(List<Announcement> items) : base("公告", "", null, null)
        {
            _items = items;
            ClientSize = new Size(720, 440);

            var list = new ListBox
            {
                Dock = DockStyle.Left,
                Width = 200,
                IntegralHeight = false,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(245, 247, 251)
            };
            // Titles are added in list order, with no sorting, so indexes stay aligned with
            // _items.
            foreach (Announcement a in items) list.Items.Add(a.Title);
            list.SelectedIndexChanged += (s, e) => ShowItem(list.SelectedIndex);
            Controls.Add(list);

            // Setting SelectedIndex raises SelectedIndexChanged, which renders the first
            // announcement; an empty list leaves the body as the base class set it.
            Load += (s, e) => { if (items.Count > 0) list.SelectedIndex = 0; };
        }

        private void ShowItem(int i)
        {
            // SelectedIndex is -1 when nothing is selected, so this guard also absorbs
            // deselection.
            if (i < 0 || i >= _items.Count) return;
            // The title becomes a level-one heading followed by a blank line, e.g. title "T" and
            // content "C" give "# T\n\nC".
            MarkdownRender.Apply(_body, "# " + _items[i].Title + "\n\n" + _items[i].Content);
        }
    }
}
