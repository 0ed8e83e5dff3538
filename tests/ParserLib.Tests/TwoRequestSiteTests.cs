using CommonLib;
using Xunit;

namespace ParserLib.Tests
{
    /// <summary>
    /// One sample video per site whose handler reads the page and one more reply (or one page).
    /// </summary>
    public class TwoRequestSiteTests
    {
        [Fact]
        public void YouJizzReadsTitleFromPageAndLinkFromEmbed()
        {
            MediaInfo mInfo = Sites.Parse("http://www.youjizz.com/videos/title-123456.html");
            Sites.AssertStreams(mInfo, "Sample YouJizz Video",
                "Normal MP4 25 http://media.youjizz.com/123456.mp4");
        }

        [Fact]
        public void PideoReadsOgTagsAndFileLink()
        {
            MediaInfo mInfo = Sites.Parse("http://www.pideo.net/video/tube/abc123/");
            Sites.AssertStreams(mInfo, "Sample Pideo Video",
                "Normal FLV 26 http://media.pideo.net/abc123.flv");
        }

        [Fact]
        public void Fc2JoinsFilepathAndMidFromInfoReply()
        {
            MediaInfo mInfo = Sites.Parse("http://video.fc2.com/content/20130101AbCdEf/");
            // The expected link ends in "?mid=5f3e2a" after the .flv path, and the exact string
            // comparison fails if that query value is missing or altered.
            Sites.AssertStreams(mInfo, "Sample FC2 Video",
                "Normal FLV 27 http://flv.fc2.com/up/20130101AbCdEf.flv?mid=5f3e2a");
        }

        [Fact]
        public void HuluReadsOEmbedAndStreamUrl()
        {
            MediaInfo mInfo = Sites.Parse("http://www.hulu.com/watch/123456");
            // The container field reads STREAM rather than a file type, while the link is an .m3u8
            // address.
            Sites.AssertStreams(mInfo, "Sample Hulu Video",
                "Normal STREAM 28 http://stream.hulu.com/123456.m3u8");
            // The thumbnail is expected on the same stream host as the link.
            Assert.Equal(1325, mInfo.Duration);
            Assert.Equal("http://stream.hulu.com/123456.jpg", mInfo.ThumbUrl);
        }

        [Fact]
        public void AnimeplusReadsLinkFromPlayerFrame()
        {
            MediaInfo mInfo = Sites.Parse("http://www.animeplus.tv/some-anime-episode-1-online");
            Sites.AssertStreams(mInfo, "Sample Anime Episode 1",
                "Normal FLV 29 http://media.animeplus.tv/ep1.flv");
        }

        [Fact]
        public void MgoonOffersFlvAndMp4FromVideoXml()
        {
            MediaInfo mInfo = Sites.Parse("http://www.mgoon.com/view.htm?id=1234567");
            // Two entries are expected, FLV at Normal before MP4 at High.
            Sites.AssertStreams(mInfo, "Sample Mgoon Video",
                "Normal FLV 30 http://media.mgoon.com/1234567.flv",
                "High MP4 31 http://media.mgoon.com/1234567.mp4");
        }

        [Fact]
        public void WatchmeDecodesFlashvarsFile()
        {
            MediaInfo mInfo = Sites.Parse("http://www.watchme.tv/v/?mid=abc123");
            Sites.AssertStreams(mInfo, "Sample Watchme Video",
                "Normal FLV 32 http://media.watchme.tv/abc123.flv");
        }

        [Fact]
        public void RutubeReadsVideoAndPlayOptionsApis()
        {
            MediaInfo mInfo = Sites.Parse("http://rutube.ru/video/a1b2c3d4e5f60718293a4b5c6d7e8f90/");
            // The 32-character id from the address must reappear in both the stream link and the
            // thumbnail link.
            Sites.AssertStreams(mInfo, "Sample Rutube Video",
                "Normal STREAM 33 http://bl.rutube.ru/a1b2c3d4e5f60718293a4b5c6d7e8f90.m3u8");
            Assert.Equal(95, mInfo.Duration);
            Assert.Equal("http://bl.rutube.ru/a1b2c3d4e5f60718293a4b5c6d7e8f90.jpg", mInfo.ThumbUrl);
        }
    }
}
