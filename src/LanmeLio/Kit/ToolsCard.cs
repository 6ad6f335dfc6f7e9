using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>The closing card: a line about LanmeLio and links to this app's pages on lanmelio.com.</summary>
    internal sealed class ToolsCard : CardBase
    {
        private const string Blurb = "System Info is one of LanmeLio's small, free tools for Windows. Find updates and the other apps on lanmelio.com.";

        private readonly FlatButton appPage, allApps;

        public ToolsCard(Theme t, AppWindow owner) : base(t)
        {
            Title = "More from LanmeLio";
            appPage = new FlatButton(t, "System Info on lanmelio.com", ButtonKind.Link, Glyphs.Globe);
            appPage.Click += delegate { Links.Open(owner, SiteLinks.Go(owner.SitePath, null)); };
            allApps = new FlatButton(t, "All LanmeLio apps", ButtonKind.Link, Glyphs.Open);
            allApps.Click += delegate { Links.Open(owner, SiteLinks.Go("/apps", null)); };
            AddButton(appPage);
            AddButton(allApps);
        }

        private int TextHeight(int width) { return Ui.WrappedHeight(Blurb, T.Body, Math.Max(10, width - Pad * 2)); }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + TextHeight(width) + T.S(8) + appPage.Height + Pad;
        }

        protected override void LayoutChildren()
        {
            // Link buttons carry their own side padding; they are pulled left to line up with the text.
            int y = Pad + TitleHeight + TextHeight(Width) + T.S(8);
            appPage.Location = new Point(Pad - T.S(6), y);
            allApps.Location = new Point(appPage.Right + T.S(8), y);
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle r = ContentRect;
            Ui.Wrapped(g, Blurb, T.Body, Palette.Muted, new Rectangle(r.Left, r.Top, r.Width, TextHeight(Width)));
        }
    }
}
