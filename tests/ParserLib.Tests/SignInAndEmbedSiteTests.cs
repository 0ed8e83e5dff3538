/*
 * Parses sample pages of sites that need a sign-in or may play another site's video, along with
 * single-sample sites, and compares titles and streams. The sign-in tests pass a user and password
 * to Sites.Parse. They then check for a session cookie and the streams, or for a ParsingException
 * when the password is wrong. Hand-over tests expect RedirectUrl to point at the other site and
 * the streams to equal the YouTube sample's.
 */
using System;
using CommonLib;
using Xunit;

namespace ParserLib.Tests
{
    /// <summary>
    /// Sites that sign in (Facebook, Nicovideo) or embed another site's player (VK, Metacafe),
    /// and the other single-sample sites beside them.
    /// </summary>
    public class SignInAndEmbedSiteTests
    {
        [Fact]
        public void FacebookSignsInAndListsSdAndHd()
        {
            MediaInfo m = Sites.Parse("http://www.facebook.com/video/video.php?v=10150000000000001", "sampleuser@example.com", "samplepass");
            Sites.AssertStreams(m, "Sample Facebook video",
                "Normal MP4 25 http://video.ak.fbcdn.net/10150000000000001_sd.mp4",
                "Best MP4 26 http://video.ak.fbcdn.net/10150000000000001_hd.mp4");
            Assert.Equal("100000000000001", m.Cookie.Cookies.GetCookies(new Uri("https://www.facebook.com/"))["c_user"].Value);
            // A password with a "$1" in it is posted as it is.
            m = Sites.Parse("http://www.facebook.com/video/video.php?v=10150000000000001", "dollar@example.com", "pa$1ss");
            Assert.NotNull(m.Cookie.Cookies.GetCookies(new Uri("https://www.facebook.com/"))["c_user"]);
        }

        [Fact]
        public void FacebookAppPageHandsOverToYouTube()
        {
            MediaInfo m = Sites.Prepare("http://apps.facebook.com/sampleapp/");
            // Parsing the app page lists no streams. It throws ContentFromOtherSiteExtension after
            // setting RedirectUrl, and the test reads that link from m afterwards.
            Assert.Throws<ContentFromOtherSiteExtension>(() => HosterFactory.createHoster(m.PageUrl).parse(ref m));
            Assert.Equal("http://www.youtube.com/watch?v=SaMpLe-Vi_1", m.RedirectUrl);
        }

        [Fact]
        public void VkontakteOwnPlayer()
        {
            MediaInfo m = Sites.Parse("http://vk.com/video-12345_67890");
            // VK quality names come in the page's own Russian wording and are compared as they
            // stand; the lowest quality is FLV and the rest are MP4.
            Sites.AssertStreams(m, "Sample VK video",
                "Низкое качество FLV 27 http://cs12345.vk.com/u00042/videos/0a1b2c3d4e.flv",
                "Среднее качество MP4 28 http://cs12345.vk.com/u00042/videos/0a1b2c3d4e.360.mp4",
                "Высокое качество MP4 29 http://cs12345.vk.com/u00042/videos/0a1b2c3d4e.480.mp4",
                "HD качество MP4 30 http://cs12345.vk.com/u00042/videos/0a1b2c3d4e.720.mp4");
        }

        [Fact]
        public void VkontakteYouTubePlayer()
        {
            MediaInfo m = Sites.Parse("http://vk.com/video-12345_67891");
            Sites.AssertStreams(m, YouTubeTests.Title, YouTubeTests.Streams);
        }

        [Fact]
        public void MetacafeGdaKeyLayout()
        {
            // Two Metacafe page layouts, checked here and in the next test, must each give a
            // Normal and a High link, each with its own __gda__ key.
            MediaInfo m = Sites.Parse("http://www.metacafe.com/watch/1000001/sample_video/");
            Sites.AssertStreams(m, "Sample Metacafe video",
                "Normal MP4 31 http://v.mccont.com/ItemFiles/1000001.mp4?__gda__=key1000001",
                "High MP4 32 http://v.mccont.com/ItemFiles/1000001_hd.mp4?__gda__=hdkey1000001");
        }

        [Fact]
        public void MetacafeMediaDataLayout()
        {
            MediaInfo m = Sites.Parse("http://www.metacafe.com/watch/1000002/sample_hd_video/");
            Sites.AssertStreams(m, "Sample Metacafe HD video - Video",
                "Normal MP4 33 http://v.mccont.com/ItemFiles/1000002.mp4?__gda__=key1000002",
                "High MP4 34 http://v.mccont.com/ItemFiles/1000002_hd.mp4?__gda__=hdkey1000002");
        }

        [Fact]
        public void MetacafeYouTubeItem()
        {
            MediaInfo m = Sites.Parse("http://www.metacafe.com/watch/yt-SaMpLe-Vi_1/sample_youtube_video/");
            Assert.Equal("http://www.youtube.com/watch?v=SaMpLe-Vi_1", m.RedirectUrl);
            Sites.AssertStreams(m, YouTubeTests.Title, YouTubeTests.Streams);
        }

        [Fact]
        public void Photobucket()
        {
            MediaInfo m = Sites.Parse("http://s1.photobucket.com/user/sampleuser/media/sample.mp4.html");
            Sites.AssertStreams(m, "Sample Photobucket video",
                "Normal MP4 35 http://vid1.photobucket.com/albums/a1/sampleuser/sample.mp4");
        }

        [Fact]
        public void TnaFlix()
        {
            MediaInfo m = Sites.Parse("http://www.tnaflix.com/view_video.php?viewkey=0a1b2c3d4e5f");
            Sites.AssertStreams(m, "Sample TnaFlix video", "Normal FLV 36 http://videos.tnaflix.com/0a1b2c3d4e5f.flv");
        }

        [Fact]
        public void Vimeo()
        {
            MediaInfo m = Sites.Parse("http://vimeo.com/10000001");
            Sites.AssertStreams(m, "Sample Vimeo video",
                "Low mp4 37 http://pdl.vimeocdn.com/10000001_mobile.mp4",
                "High mp4 38 http://pdl.vimeocdn.com/10000001_hd.mp4",
                "Normal mp4 39 http://pdl.vimeocdn.com/10000001_sd.mp4");
        }

        [Fact]
        public void Dailymotion()
        {
            MediaInfo m = Sites.Parse("http://www.dailymotion.com/video/x10m4cc_sample-video_music");
            Sites.AssertStreams(m, "Sample Dailymotion video",
                "Normal MP4 40 http://www.dailymotion.com/cdn/H264-512x384/video/x10m4cc.mp4?auth=1a2b3c");
        }

        [Fact]
        public void NicovideoSignsInAndListsItsStream()
        {
            // The password holds +, &, % and =, each of which has a meaning in a form-encoded
            // body. It therefore reaches the site unchanged only when the sign-in escapes every
            // one of them.
            MediaInfo m = Sites.Parse("http://www.nicovideo.jp/watch/sm1000001", "sampleuser@example.com", "sample+pass&50%=");
            Sites.AssertStreams(m, "Sample Nicovideo video", "Normal MP4 41 http://smile-com00.nicovideo.jp/smile?m=1000001.12345");
            // After a Nicovideo parse, the constants allow 30 chunks with the Chunked method.
            Assert.Equal(30, Constants.MAX_CHUNK_COUNT);
            Assert.Equal(DownloadMethodType.Chunked, Constants.DOWNLOAD_METHOD_TYPE);
        }

        [Fact]
        public void NicovideoWrongPassword()
        {
            // A wrong password makes the whole parse fail with ParsingException.
            Assert.Throws<ParsingException>(() => Sites.Parse("http://www.nicovideo.jp/watch/sm1000001", "sampleuser@example.com", "wrongpass"));
        }
    }
}
