/*
 * Parses one sample page per site and compares the title and stream list with what each page
 * should give. Several pages hand over to another site's player, and those tests expect that
 * site's result instead, such as the YouTube title and streams YouTubeTests holds. Some tests also
 * read Constants right after parsing. Their chunk count and download method differ by site and
 * reflect the latest parse, so those asserts must follow the Parse call in the same test.
 */
using CommonLib;
using Xunit;

namespace ParserLib.Tests
{
    public class HandOverSiteTests
    {
        [Fact]
        public void Veoh()
        {
            MediaInfo m = Sites.Parse("http://www.veoh.com/watch/v12345AbCdE");
            Sites.AssertStreams(m, "Sample Veoh Video",
                "High mp4 25 http://content.veoh.com/flash/p/v12345AbCdE/high.mp4",
                "Normal mp4 26 http://content.veoh.com/flash/p/v12345AbCdE/low.mp4");
            // Veoh allows 30 chunks with the GOOGLE_VIDEO_DOWNLOAD method, whereas Himado,
            // Anitube, Tudou and TagStory each leave a single chunk.
            Assert.Equal(30, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.GOOGLE_VIDEO_DOWNLOAD, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void VeohYouTubePermalink()
        {
            // A Veoh page that embeds a YouTube video must yield exactly the YouTube sample's
            // title and streams.
            MediaInfo m = Sites.Parse("http://www.veoh.com/watch/v67890YtLink");
            Sites.AssertStreams(m, YouTubeTests.Title, YouTubeTests.Streams);
        }

        [Fact]
        public void Pandora()
        {
            MediaInfo m = Sites.Parse("http://channel.pandora.tv/channel/video.ptv?ch_userid=sampleuser&prgid=12345678");
            // The expected title keeps the quotation marks inside it.
            Sites.AssertStreams(m, "Sample \"Pandora\" Video",
                "HD FLV 25 http://trans-idx.tvii.com/flvchmt.pandora.tv/hd/sampleuser/12345678.flv?k=h1&ms=0",
                "High FLV 26 http://trans-idx.tvii.com/flvorgx.pandora.tv/sd/sampleuser/12345678.flv?k=s1&ms=0",
                "Medium FLV 27 http://trans-idx.tvii.com/flvchmt.pandora.tv/vld/sampleuser/12345678.flv?k=v1&ms=0");
        }

        [Fact]
        public void MyVideo()
        {
            MediaInfo m = Sites.Parse("http://www.myvideo.de/watch/8765432");
            Sites.AssertStreams(m, "Sample MyVideo Clip", "Normal FLV 25 http://is5.myvideo.de/de/movie8/c9/8765432.flv");
            // Duration is checked only for MyVideo.
            Assert.Equal(131, m.Duration);
        }

        [Fact]
        public void Himado()
        {
            MediaInfo m = Sites.Parse("http://himado.in/12345");
            Sites.AssertStreams(m, "Sample Himado Video", "Normal STREAM 25 http://media.himado.in/movie/12345.mp4");
            Assert.Equal(1, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.AUTO, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void HimadoFc2()
        {
            // Three Himado pages cover its own stream, an FC2 stream and a YouTube hand-over.
            MediaInfo m = Sites.Parse("http://himado.in/12346");
            Sites.AssertStreams(m, "Sample FC2 Video", "Normal FLV 27 http://flv.fc2.com/up/20130101AbCdEf.flv?mid=5f3e2a");
        }

        [Fact]
        public void HimadoYouTube()
        {
            MediaInfo m = Sites.Parse("http://himado.in/12347");
            Sites.AssertStreams(m, YouTubeTests.Title, YouTubeTests.Streams);
        }

        [Fact]
        public void AnitubeCnf()
        {
            MediaInfo m = Sites.Parse("http://www.anitube.se/video/12345/Sample-Episode");
            Sites.AssertStreams(m, "Sample Episode",
                "Normal MP4 25 http://cdn.anitube.se/12345.mp4",
                "High MP4 26 http://cdn.anitube.se/12345_hd.mp4");
            Assert.Equal(1, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.Simple, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void AnitubeConfigPhp()
        {
            // A second Anitube page in the other config layout must give the same kind of Normal
            // and High pair.
            MediaInfo m = Sites.Parse("http://www.anitube.se/video/12346/Sample-Episode-2");
            Sites.AssertStreams(m, "Sample Episode 2",
                "Normal MP4 27 http://cdn.anitube.se/12346.mp4",
                "High MP4 28 http://cdn.anitube.se/12346_hd.mp4");
        }

        [Fact]
        public void Tudou()
        {
            MediaInfo m = Sites.Parse("http://www.tudou.com/programs/view/AbCdEfGhIjK/");
            Sites.AssertStreams(m, "Sample Tudou Video",
                "Normal FLV 25 http://f4v.tudou.com/12345001.flv?playtype=2",
                "High FLV 26 http://f4v.tudou.com/12345002.flv?playtype=4");
            // Tudou and TagStory both use one chunk but differ in download method, so the method
            // is checked separately.
            Assert.Equal(1, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.SingleThreaded, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void TagStory()
        {
            MediaInfo m = Sites.Parse("http://www.tagstory.com/video/100123456");
            Sites.AssertStreams(m, "Sample TagStory Video",
                "Normal mp4 25 http://tag-media.makeshop.co.kr/video/2013/01/100123456/100123456.NORMAL.mp4");
            Assert.Equal(1, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.DEFAULT, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void Peevee()
        {
            MediaInfo m = Sites.Parse("http://peevee.tv/v/1234567");
            Sites.AssertStreams(m, "Sample PeeVee Video", "Normal FLV 25 http://peevee.tv/sub/userdir/sampleuser/abc123.flv");
        }
    }
}
