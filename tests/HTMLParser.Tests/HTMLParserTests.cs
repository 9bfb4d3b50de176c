using System;
using System.Linq;
using System.Text;
using _HTMLParser;
using Xunit;

public class HTMLParserTests
{
    static unsafe TWErrorCode Parse(HTMLParser parser, string html)
    {
        byte[] data = Encoding.UTF8.GetBytes(html);
        // The array is pinned only for the length of this statement, so the pointer is valid while
        // Init runs.
        fixed (byte* p = data)
            return parser.Init(html, p, new Uri("http://site.test/dir/page.html"), false, "utf-8", true);
    }

    static OutlinkType Kind(HTMLParser parser, string fullUrl)
    {
        // Single throws when no outlink or more than one outlink has this address, so each address
        // checked must appear exactly once in the page.
        return parser.getOutLinks().Cast<OutlinkObject>().Single(l => l.FullUrl == fullUrl).Type;
    }

    [Fact]
    public void PageGivesLinksOfEachKindTitleTextAndEmphasis()
    {
        var p = new HTMLParser();
        Assert.Equal(TWErrorCode.TW_NO_ERROR, Parse(p, "<html><head><title>My Title</title><base href='http://other.test/b/'>" +
            "<link rel=stylesheet href=s.css><script src='j.js'>var x = 'hidden';</script>" +
            "<meta http-equiv=refresh content='5; url=next.html'>" +
            "<link rel=alternate type='application/rss+xml' href=feed.xml></head>" +
            "<body><p>Plain <b>bold words</b> &amp; <a href='a.html?x=1&amp;y=2'>link</a></p><img src='i.png'>" +
            "<iframe src=f.html></iframe><form action=/post><input type=image src=btn.gif></form></body></html>"));
        Assert.Equal(OutlinkType.CSS, Kind(p, "http://other.test/b/s.css"));
        Assert.Equal(OutlinkType.JAVASCRIPT, Kind(p, "http://other.test/b/j.js"));
        Assert.Equal(OutlinkType.META_REFRESH, Kind(p, "http://other.test/b/next.html"));
        Assert.Equal(OutlinkType.FEED_LINK, Kind(p, "http://other.test/b/feed.xml"));
        // The &amp; written in the href is decoded in the full address, while the partial address
        // checked further down keeps it as written.
        Assert.Equal(OutlinkType.HTML, Kind(p, "http://other.test/b/a.html?x=1&y=2"));
        Assert.Equal(OutlinkType.IMAGE, Kind(p, "http://other.test/b/i.png"));
        Assert.Equal(OutlinkType.IFRAME, Kind(p, "http://other.test/b/f.html"));
        Assert.Equal(OutlinkType.FORM_ACTION, Kind(p, "http://other.test/post"));
        // An input of type image is reported as an image link through its src.
        Assert.Equal(OutlinkType.IMAGE, Kind(p, "http://other.test/b/btn.gif"));
        var a = p.getOutLinks().Cast<OutlinkObject>().Single(l => l.Type == OutlinkType.HTML);
        Assert.Equal("a.html?x=1&amp;y=2", a.PartialUrl);
        Assert.Equal("http://other.test/b/", a.BaseUrl);
        Assert.Equal("My Title", p.getTitle());
        // The title and the script's 'hidden' are left out of the text, and &amp; comes out as &.
        Assert.Equal("Plain bold words & link", p.getText().Trim());
        Assert.Equal("bold words", p.getEmphasisText().Trim());
        // Each run of text is its own node, and the bold run stays whole as one node.
        Assert.Equal(new[] { "Plain", "bold words", "&", "link" }, p.getTextNodes().Cast<string>());
        Assert.False(p.isFrame());
        Assert.True(p.Release());
        // After Release the parser reports no outlinks.
        Assert.Empty(p.getOutLinks());
    }

    [Fact]
    public void FramesetSetsFrameFlagAndListsFrames()
    {
        var p = new HTMLParser();
        // The frame sources are listed as links and isFrame turns true.
        Assert.Equal(TWErrorCode.TW_NO_ERROR, Parse(p, "<html><frameset cols='50%,50%'><frame src=left.html><frame src=right.html></frameset></html>"));
        Assert.True(p.isFrame());
        // With no base element, right.html resolves against the page's own folder.
        Assert.Equal(OutlinkType.HTML, Kind(p, "http://site.test/dir/right.html"));
        p.Release();
    }

    [Fact]
    public void MalformedPageStillGivesTextAndLinks()
    {
        var p = new HTMLParser();
        Assert.Equal(TWErrorCode.TW_NO_ERROR, Parse(p, "<title>T</title><table><tr><td>cell <a href=x.html>one<p>two</b> <a href=../y.html>three"));
        Assert.Equal(OutlinkType.HTML, Kind(p, "http://site.test/dir/x.html"));
        Assert.Equal(OutlinkType.HTML, Kind(p, "http://site.test/y.html"));
        Assert.Contains("three", p.getText());
        Assert.Equal("T", p.getTitle());
        p.Release();
    }

    [Fact]
    public void RobotsNoIndexNoFollow()
    {
        var p = new HTMLParser();
        // NOINDEX makes Init return TW_NO_INDEX and leaves the text empty; under NOFOLLOW b.html
        // is still listed but typed NotLink, while the image keeps its IMAGE type.
        Assert.Equal(TWErrorCode.TW_NO_INDEX, Parse(p, "<html><head><meta name=ROBOTS content='NOINDEX, NOFOLLOW'></head><body>secret <a href=b.html>b</a><img src=c.png></body></html>"));
        Assert.Equal("", p.getText());
        Assert.Equal(OutlinkType.NotLink, Kind(p, "http://site.test/dir/b.html"));
        Assert.Equal(OutlinkType.IMAGE, Kind(p, "http://site.test/dir/c.png"));
        p.Release();
    }
}
