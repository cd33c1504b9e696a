/*
 * Drives a real MainForm through the Ui helpers against a fresh StubServer for each test:
 * generating barcodes and their server log, refusal when the server disables, bans or cannot be
 * reached, the show-text switch, selection buttons, clearing, copying, playback and print
 * pagination. Each test builds the stub first, since its constructor points AppConfig at it, and
 * then runs the body with Ui.Run. Where a button opens a modal box, a Dialogs instance is created
 * first so its timer can answer the box while PerformClick blocks.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalraRa.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Lines are joined with CRLF, the line break a TextBox uses for typed input.
        /// </summary>
        private static MainForm Generated(params string[] lines)
        {
            MainForm f = Ui.ShowMain();
            Ui.Input(f).Text = string.Join("\r\n", lines);
            Ui.Button(f, "生成条形码").PerformClick();
            return f;
        }

        private static string[] Contents(MainForm f)
        {
            return Ui.Cards(f).Select(c => c.Item.Content).ToArray();
        }

        [Fact]
        public void GenerateMakesOneCardPerGoodLineListsBadOnesAndLogs()
        {
            using (StubServer s = new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    using (Dialogs d = new Dialogs())
                    {
                        // The assertions expect trimmed "HELLO-1" and "Code 128" to become cards,
                        // blank and space-only lines to be dropped silently, and "café" and "中文"
                        // to be reported as unconvertible.
                        MainForm f = Generated("  HELLO-1 ", "", "   ", "café", "Code 128", "中文");
                        // Waits for the single dialog that lists the rejected lines.
                        Ui.Pump(() => d.Seen.Count == 1);
                        Assert.Equal(new[] { "HELLO-1", "Code 128" }, Contents(f));
                        // Numbers start at 1 and count only the kept lines, not input positions.
                        Assert.Equal(new[] { 1, 2 }, Ui.Cards(f).Select(c => c.Index));
                        Assert.Equal(Code128.Encode("HELLO-1"), Ui.Cards(f)[0].Item.Widths);
                        Assert.Contains("有 2 条内容无法生成", d.Seen[0]);
                        Assert.Contains("café\r\n中文", d.Seen[0]);
                        Assert.Equal("共 2 条", Ui.Status(f, 5).Text);
                        // Pumps until the stub has written the log record, since its arrival is
                        // not tied to the click returning.
                        Assert.True(Ui.Pump(() => s.LogRecords().Count == 1));
                        Dictionary<string, object> rec = s.LogRecords()[0];
                        // qty counts generated barcodes (2), not input lines (6); content joins
                        // them with "\n".
                        Assert.Equal(2, rec["qty"]);
                        Assert.Equal("HELLO-1\nCode 128", rec["content"]);
                        Assert.Equal(DeviceId.Value, rec["device"]);

                        // Input containing only whitespace produces a prompt instead of cards.
                        Ui.Input(f).Text = " \r\n ";
                        Ui.Button(f, "生成条形码").PerformClick();
                        Ui.Pump(() => d.Seen.Count == 2);
                        Assert.Contains("请输入条码内容", d.Seen[1]);
                    }
                });
        }

        [Fact]
        public void GenerateIsRefusedWhenDisabledBannedOrOfflineUnlessFailOpen()
        {
            Dictionary<string, object> data = StubServer.Data();
            using (StubServer s = new StubServer(data))
                Ui.Run(() =>
                {
                    using (Dialogs d = new Dialogs())
                    {
                        MainForm f = Ui.ShowMain();
                        // Waits until the startup status check has reported the server running
                        // before the data changes.
                        Ui.Pump(() => Ui.Status(f, 0).Text == "运行中");

                        // The stub reads the rewritten file, so the next generate sees the server
                        // as disabled.
                        data["enabled"] = false;
                        s.Save(data);
                        Refused(d, f, "X1");
                        Assert.Contains("服务端已停用", d.Seen.Last());

                        // Keyed by this device's id; the reason appears in the refusal dialog and
                        // the status bar changes to the ban text.
                        data["banned"] = new Dictionary<string, object> { { DeviceId.Value, "刷码过多" } };
                        s.Save(data);
                        Refused(d, f, "X2");
                        Assert.Contains("刷码过多", d.Seen.Last());
                        Assert.Equal("本设备已被封禁", Ui.Status(f, 0).Text);

                        // Nothing listens on port 1, so the status check fails; with FailClosed
                        // still true, generation is refused with a message naming the setting.
                        AppConfig.ServerUrl = "http://127.0.0.1:1";
                        Refused(d, f, "X3");
                        Assert.Contains("FailClosed=false", d.Seen.Last());
                        Assert.Empty(Ui.Cards(f));

                        // Failing open, generation goes ahead without a dialog, and the cards
                        // exist as soon as the click returns.
                        AppConfig.FailClosed = false;
                        int seen = d.Seen.Count;
                        Ui.Input(f).Text = "X4";
                        Ui.Button(f, "生成条形码").PerformClick();
                        Assert.Equal(new[] { "X4" }, Contents(f));
                        Assert.Equal(seen, d.Seen.Count);
                    }
                });
        }

        /// <summary>
        /// Each refusal must raise a new dialog and leave the gallery empty.
        /// </summary>
        private static void Refused(Dialogs d, MainForm f, string line)
        {
            int seen = d.Seen.Count;
            Ui.Input(f).Text = line;
            Ui.Button(f, "生成条形码").PerformClick();
            Assert.True(Ui.Pump(() => d.Seen.Count > seen));
            Assert.Empty(Ui.Cards(f));
        }

        [Fact]
        public void ShowTextCheckBoxRedrawsEveryCardWithOrWithoutText()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    MainForm f = Generated("AB", "CD");
                    // The first CheckBox is taken to be the show-text switch; changing it sets the
                    // static BarcodeCard.ShowText.
                    CheckBox chk = Ui.All<CheckBox>(f).First();
                    string[] with = Ui.Cards(f).Select(Snapshot).ToArray();
                    chk.Checked = false;
                    Assert.False(BarcodeCard.ShowText);
                    string[] without = Ui.Cards(f).Select(Snapshot).ToArray();
                    Assert.NotEqual(with[0], without[0]);
                    Assert.NotEqual(with[1], without[1]);
                    chk.Checked = true;
                    // Switching back reproduces the original pixel rows exactly.
                    Assert.Equal(with, Ui.Cards(f).Select(Snapshot).ToArray());
                });
        }

        // 卡片下部一行(文字所在处)的明暗
        private static string Snapshot(BarcodeCard card)
        {
            using (Bitmap bmp = new Bitmap(card.Width, card.Height))
            {
                card.DrawToBitmap(bmp, new Rectangle(0, 0, card.Width, card.Height));
                char[] row = new char[card.Width];
                // One character per pixel column: '1' for dark, '0' for light.
                for (int x = 0; x < card.Width; x++) row[x] = bmp.GetPixel(x, card.Height - 14).GetBrightness() < 0.5f ? '1' : '0';
                return new string(row);
            }
        }

        [Fact]
        public void SelectionButtonsActOnCheckedCardsAndRenumber()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    MainForm f = Generated("A1", "B2", "C3", "D4");
                    // Clicking card 2 (B2) gives one selected.
                    Ui.Click(Ui.Cards(f)[1]);
                    Assert.Equal("共 4 条,已选 1", Ui.Status(f, 5).Text);
                    // Inverting checks A1, C3 and D4 and unchecks B2.
                    Ui.Button(f, "反选").PerformClick();
                    Assert.Equal(new[] { true, false, true, true }, Ui.Cards(f).Select(c => c.Checked));
                    // Unchecking A1 leaves C3 and D4 to delete; the survivors are renumbered and
                    // the input box is rewritten from them.
                    Ui.Click(Ui.Cards(f)[0]);
                    Ui.Button(f, "删除选中").PerformClick();
                    Assert.Equal(new[] { "A1", "B2" }, Contents(f));
                    Assert.Equal(new[] { 1, 2 }, Ui.Cards(f).Select(c => c.Index));
                    Assert.Equal("A1\r\nB2", Ui.Input(f).Text);

                    Ui.Click(Ui.Cards(f)[1]);
                    // B2 is the only checked card, so it alone survives and stays checked.
                    Ui.Button(f, "保留选中").PerformClick();
                    Assert.Equal(new[] { "B2" }, Contents(f));
                    Assert.Equal(1, Ui.Cards(f)[0].Index);
                    Assert.Equal("共 1 条,已选 1", Ui.Status(f, 5).Text);

                    Ui.Button(f, "全选").PerformClick();
                    Ui.Button(f, "反选").PerformClick();
                    // Select-all then invert leaves nothing checked, and the status drops the
                    // selected count.
                    Assert.Equal("共 1 条", Ui.Status(f, 5).Text);
                });
        }

        [Fact]
        public void ClearAsksFirstAndEmptiesEverythingOnYes()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    MainForm f = Generated("A1", "B2");
                    // Answering No must leave both cards in place.
                    using (Dialogs no = new Dialogs(DialogResult.No))
                    {
                        Ui.Button(f, "清空数据").PerformClick();
                        Assert.Contains("确定清空", no.Seen.Single());
                    }
                    Assert.Equal(2, Ui.Cards(f).Count);
                    using (Dialogs yes = new Dialogs(DialogResult.Yes))
                    {
                        Ui.Button(f, "清空数据").PerformClick();
                        Assert.Single(yes.Seen);
                    }
                    Assert.Empty(Ui.Cards(f));
                    Assert.Equal("", Ui.Input(f).Text);
                    Assert.Equal("共 0 条", Ui.Status(f, 5).Text);
                });
        }

        [Fact]
        public void CopyTakesCheckedCardsOrElseAll()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    MainForm f = Generated("A1", "B2", "C3");
                    Ui.Button(f, "复制内容").PerformClick();
                    // With nothing checked, every card's content is copied in order, joined by
                    // CRLF.
                    Assert.Equal("A1\r\nB2\r\nC3", Clipboard.GetText());
                    Ui.Click(Ui.Cards(f)[2]);
                    Ui.Click(Ui.Cards(f)[0]);
                    Ui.Button(f, "复制内容").PerformClick();
                    // C3 was clicked before A1, yet the copy follows card order, not click order.
                    Assert.Equal("A1\r\nC3", Clipboard.GetText());
                });
        }

        [Fact]
        public void PlayShowsTheTargetsOneAfterAnother()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    // Only the two checked cards, A1 and C3, are played, hence "x / 2".
                    MainForm f = Generated("A1", "B2", "C3");
                    Ui.Click(Ui.Cards(f)[0]);
                    Ui.Click(Ui.Cards(f)[2]);
                    List<string> shown = new List<string>();
                    using (Dialogs d = new Dialogs())
                    {
                        // Runs on each timer tick while the player is open: pause first so it
                        // cannot advance on its own, then step next, then previous, then close.
                        d.Handle = p =>
                        {
                            Label info = Ui.All<Label>(p).First(l => l.Text.Contains(" / "));
                            Label content = Ui.All<Label>(p).First(l => l != info && l.Text.Length > 0 && !l.Text.Contains("速度"));
                            shown.Add(info.Text + " " + content.Text);
                            if (shown.Count == 1) Ui.Button(p, "暂停").PerformClick();
                            else if (shown.Count == 2) Ui.Button(p, "下一个").PerformClick();
                            else if (shown.Count == 3) Ui.Button(p, "上一个").PerformClick();
                            else { Ui.Button(p, "关闭").PerformClick(); return true; }
                            return false;
                        };
                        // Blocks until the player closes; Handle drives it in the meantime.
                        Ui.Button(f, "单个播放").PerformClick();
                    }
                    // The second entry repeats the first because playback is paused; next then
                    // previous goes from A1 to C3 and back to A1.
                    Assert.Equal(new[] { "1 / 2 A1", "1 / 2 A1", "2 / 2 C3", "1 / 2 A1" }, shown.Take(4));
                });
        }

        [Fact]
        public void PrintPreviewPutsTwentyFourOnAPage()
        {
            using (new StubServer(StubServer.Data()))
                Ui.Run(() =>
                {
                    // 25 cards at 24 per page need 2 pages; deleting the 25th (P25) leaves 24,
                    // which fit on one page.
                    MainForm f = Generated(Enumerable.Range(1, 25).Select(i => "P" + i).ToArray());
                    Assert.Equal(2, PreviewPages(f));
                    Ui.Click(Ui.Cards(f)[24]);
                    Ui.Button(f, "删除选中").PerformClick();
                    Assert.Equal(1, PreviewPages(f));
                });
        }

        // 打开打印预览,返回预览的页数
        private static int PreviewPages(MainForm f)
        {
            PrintDocument doc = null;
            using (Dialogs d = new Dialogs())
            {
                // The preview dialog is closed straight away; only its document is kept, to be
                // printed again below.
                d.Handle = p => { doc = ((PrintPreviewDialog)p).Document; p.Close(); return true; };
                Ui.Button(f, "打印").PerformClick();
            }
            // Printing through PreviewPrintController renders the pages in memory, and
            // GetPreviewPageInfo holds one entry per page.
            PreviewPrintController preview = new PreviewPrintController();
            doc.PrintController = preview;
            doc.Print();
            return preview.GetPreviewPageInfo().Length;
        }
    }
}
