using CommonLib;
using Xunit;

namespace ParserLib.Tests
{
    public class TubeSiteTests
    {
        [Fact]
        public void Xnxx()
        {
            MediaInfo mInfo = Sites.Parse("http://www.xnxx.com/video1234567/title");
            // Each expected stream reads quality, container, file size and link, separated by
            // single spaces. The sizes and links come from the stub files served for this page, so
            // changing a stub means updating these strings.
            Sites.AssertStreams(mInfo, "Sample Xnxx Video",
                "Normal FLV 25 http://cdn.xnxx.com/videos/1234567.flv");
            Assert.Equal("http://img.xnxx.com/thumbs/1234567.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void XVideos()
        {
            MediaInfo mInfo = Sites.Parse("http://www.xvideos.com/video1234567/title");
            // The list is compared in order, so the same two entries with the MP4 first would
            // fail.
            Sites.AssertStreams(mInfo, "Sample xVideos Video",
                "Normal FLV 26 http://cdn.xvideos.com/videos/1234567.flv",
                "High MP4 27 http://cdn.xvideos.com/videos/1234567_high.mp4");
            Assert.Equal("http://img.xvideos.com/thumbs/1234567.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void RedTube()
        {
            MediaInfo mInfo = Sites.Parse("http://www.redtube.com/123456");
            Sites.AssertStreams(mInfo, "Sample RedTube Video",
                "Normal MP4 28 http://cdn.redtube.com/videos/123456.mp4");
            Assert.Equal("http://img.redtube.com/thumbs/123456.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void Tube8()
        {
            MediaInfo mInfo = Sites.Parse("http://www.tube8.com/category/title/123456/");
            // The title must match exactly, including the " / " between its two parts.
            Sites.AssertStreams(mInfo, "Sample Tube8 Video part 1 / part 2",
                "Normal MP4 29 http://cdn.tube8.com/videos/123456.mp4",
                "High MP4 30 http://cdn.tube8.com/videos/123456_480p.mp4");
            Assert.Equal("http://img.tube8.com/thumbs/123456.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void Pornhub()
        {
            MediaInfo mInfo = Sites.Parse("http://www.pornhub.com/view_video.php?viewkey=abc123");
            // Three entries, from Low to High, compared in this order.
            Sites.AssertStreams(mInfo, "Sample Pornhub Video part 1 / part 2",
                "Low MP4 31 http://cdn.pornhub.com/videos/abc123_240p.mp4",
                "Normal MP4 32 http://cdn.pornhub.com/videos/abc123_480p.mp4",
                "High MP4 33 http://cdn.pornhub.com/videos/abc123_720p.mp4");
            Assert.Equal("http://img.pornhub.com/thumbs/abc123.jpg", mInfo.ThumbUrl);
            // Among these tests only this one checks Duration.
            Assert.Equal(125, mInfo.Duration);
        }

        [Fact]
        public void YouPorn()
        {
            MediaInfo mInfo = Sites.Parse("http://www.youporn.com/watch/123456/title/");
            Sites.AssertStreams(mInfo, "Sample YouPorn Video",
                "Normal MP4 34 http://cdn.youporn.com/videos/123456.mp4");
            Assert.Equal("http://img.youporn.com/thumbs/123456.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void XHamster()
        {
            MediaInfo mInfo = Sites.Parse("http://xhamster.com/movies/123456/title.html");
            // The link is compared as a whole string, so its start and key query parameters must
            // come through unchanged.
            Sites.AssertStreams(mInfo, "Sample xHamster Video",
                "Normal MP4 35 http://cdn.xhamster.com/videos/123456.mp4?start=0&key=5d");
            Assert.Equal("http://img.xhamster.com/thumbs/123456.jpg", mInfo.ThumbUrl);
        }
    }
}
