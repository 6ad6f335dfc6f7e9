/*
 * Smoke-tests MainWindow and ChartCard by painting them off screen. The window test runs on its
 * own STA thread with a message loop pumped by DoEvents, gathers card titles through the recursive
 * Cards walk, sends F5 through ProcessCmdKey and waits for the view to return. Failures on that
 * thread are stored and asserted null on the test thread. The chart test compares the PNG bytes of
 * two renders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.SysInfo;
using Xunit;

public class MainWindowTests
{
    /// <summary>
    /// Cards stops descending at a CardBase, so a card nested inside another card is not collected.
    /// </summary>
    static List<CardBase> Cards(Control c)
    {
        var found = new List<CardBase>();
        foreach (Control child in c.Controls)
        {
            if (child is CardBase card) found.Add(card);
            else found.AddRange(Cards(child));
        }
        return found;
    }

    [Theory]
    [InlineData(false, "Smart notes")]
    [InlineData(true, "CPU threads")]
    public void DemoViewShowsAndPaintsItsCards(bool monitor, string title)
    {
        // error keeps only the first failure, whether it comes from Application.ThreadException or
        // from the catch below.
        Exception error = null;
        var titles = new List<string>();
        bool reread = false;
        var ui = new Thread(() =>
        {
            ThreadExceptionEventHandler log = (s, e) => error = error ?? e.Exception;
            Application.ThreadException += log;
            try
            {
                using (var w = new MainWindow(true, monitor, null))
                {
                    w.Show();
                    var until = DateTime.UtcNow.AddSeconds(30);
                    // IsContentReady is polled for at most 30 seconds; a window that never becomes
                    // ready falls through to the assertions instead of hanging.
                    while (!w.IsContentReady && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
                    Application.DoEvents();
                    foreach (var card in Cards(w).Where(c => c.Visible && c.Width > 0 && c.Height > 0))
                    {
                        // Painting each visible, non-empty card makes any drawing exception
                        // surface on this thread.
                        using (var bmp = new Bitmap(card.Width, card.Height)) card.DrawToBitmap(bmp, new Rectangle(Point.Empty, card.Size));
                        titles.Add(card.Title);
                    }
                    // F5 re-reads everything: the busy card shows at once, then the view returns.
                    var key = typeof(MainWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);
                    // ProcessCmdKey is protected, so reflection is used to call it. A true result
                    // means F5 was handled, and a MessageCard must then be showing.
                    Assert.True((bool)key.Invoke(w, new object[] { new Message(), Keys.F5 }));
                    Assert.Contains(Cards(w), c => c is MessageCard);
                    until = DateTime.UtcNow.AddSeconds(30);
                    while (!Cards(w).Any(c => c.Title == title) && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
                    reread = Cards(w).Any(c => c.Title == title);
                    w.Close();
                }
            }
            catch (Exception ex) { error = error ?? ex; }
            finally { Application.ThreadException -= log; }
        });
        // Windows Forms controls need a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // The 60-second join bounds the whole run, including both 30-second waits.
        Assert.True(ui.Join(60000), "the window hung");
        Assert.Null(error);
        Assert.Contains(title, titles);
        Assert.True(titles.Count > 10);
        Assert.True(reread, "F5 did not bring the view back");
    }

    // A chart whose series hold only gaps (a counter this PC doesn't report) shows its EmptyText,
    // as one with no series does.
    [Fact]
    public void ChartOfOnlyGapsShowsItsEmptyText()
    {
        var theme = new Theme();
        // Each render uses a fresh card with the same theme and size, so equal bytes mean the
        // gap-only series drew exactly what no data draws.
        byte[] Paint(ChartSeries[] data)
        {
            using (var card = new ChartCard(theme, "CPU clock") { EmptyText = "Clock speed isn't reported on this PC." })
            using (var png = new MemoryStream())
            {
                // MeasureHeight(400) gives the height for a 400-wide card before any data is set.
                card.Size = new Size(400, card.MeasureHeight(400));
                card.SetData(data, null);
                using (var bmp = new Bitmap(card.Width, card.Height))
                {
                    card.DrawToBitmap(bmp, new Rectangle(Point.Empty, card.Size));
                    bmp.Save(png, ImageFormat.Png);
                }
                return png.ToArray();
            }
        }
        Assert.Equal(Paint(null), Paint(new[] { new ChartSeries("Effective clock", Color.Green, new[] { double.NaN, double.NaN }) }));
    }
}
