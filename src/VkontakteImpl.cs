/*
 * Turns a VK video page link into downloadable media links. parse takes the owner and video ids
 * from the page URL, fetches an embed box, follows its iframe to the player page, and then either
 * hands a YouTube link to YouTubeImpl or reads the player's flash variables. Those variables fill
 * a VkontakteVariables object, from which the GetPath helpers build one low-quality link and up to
 * three HD links. Each link is added to mInfo.QualityInfos with its container type and, when the
 * size request succeeds, its file size. The proxy settings and cookie container carried in mInfo
 * are passed to the requests made here.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    /// <summary>
    /// Keeps no fields; everything lives in locals and in the MediaInfo passed by ref, so one
    /// instance can serve calls one after another.
    /// </summary>
    class VkontakteImpl : IVideoHoster
    {
        /// <summary>
        /// Raw flash-variable strings exactly as read from the player page; numeric ones such as
        /// uid and hd are parsed only where they are used.
        /// </summary>
        public class VkontakteVariables
        {
            /// <summary>
            /// The ordinals 0 to 3 are compared with the numeric hd variable in GetPathToHD, so hd
            /// "2" permits resolutions up to _480.
            /// </summary>
            public enum Resolutions
            {
                _240,
                _360,
                _480,
                _720
            }

            public string uid;
            public string host;
            public string vtag;
            public string ltag;
            public string vkid;
            public string is_vk;
            public string vid;
            public string oid;
            public string md_title;
            public string md_author;
            public string hash;
            public string hash2;
            public string sd_link;
            public string no_flv;
            public string hd360_link;
            public string hd480_link;
            public string hd720_link;
            public string hd;
        }

        public void parse(ref MediaInfo mInfo)
        {
            // oid may carry a leading minus: for "video-123_456" oid is "-123" and vid is "456".
            // Every quantifier allows zero characters, so either group may come out empty.
            Match m = Regex.Match(mInfo.PageUrl, "video(-{0,}[0-9]{0,})_([0-9]{0,})");// Регулярное выражение для получения параметров oid и vid
            string oid = string.Empty;
            string vid = string.Empty;
            if (m.Success)
            {
                oid = m.Groups[1].ToString();
                vid = m.Groups[2].ToString();
            }
            else
            {
                throw new Exception();
            }

            string urlTag = string.Format("http://vk.com/video.php?act=a_embedbox&oid={0}&vid={1}", oid, vid);    // создаём запрос для получения ссылки на видео
            CookieContainer cookies = mInfo.Cookie.Cookies;
            string htmlDocument = string.Empty;
            if (!DownloadProcessor.requestSource(urlTag, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref cookies, ref htmlDocument))
            {
                throw new ParsingException();
            }
            // Stores the container back so cookies from the embed box request travel with mInfo.
            mInfo.Cookie.Cookies = cookies;

            string url = string.Empty;
            // The embed response holds HTML escaped inside a script string, hence the &quot; start
            // marker and the backslash-quote end marker; backslashes left inside the link are
            // stripped next.
            WebParser.getHtmlElement(htmlDocument, "iframe src=&quot;", "\\\";", ref url);
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception();
            }
            url = url.Replace("\\", "");

            htmlDocument = string.Empty;
            if (!DownloadProcessor.requestSource(url, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref cookies, ref htmlDocument))
            {
                throw new ParsingException();
            }

            // Any mention of youtube.com on the player page sends the whole parse to the YouTube
            // parser instead of reading VK flash variables.
            if (htmlDocument.Contains("youtube.com"))
            {
                parseYoutubeLinks(ref mInfo, htmlDocument);
            }
            else
            {
                parseVkontakteLinks(ref mInfo, htmlDocument);
            }
        }

        private void parseYoutubeLinks(ref MediaInfo mInfo, string htmlDocument)
        {
            string youtubeUrl = string.Empty;
            WebParser.getHtmlElement(htmlDocument, " src=\"", "\"", ref youtubeUrl);
            if (string.IsNullOrEmpty(youtubeUrl))
            {
                throw new Exception();
            }

            // The caller gets back, through ref, a new MediaInfo that holds only the extracted
            // link, the caller's proxy, an empty quality list and new cookies.
            ProxyInfo proxy = mInfo.Proxy;
            mInfo = new MediaInfo();
            mInfo.PageUrl = youtubeUrl;
            mInfo.Proxy = proxy;
            mInfo.QualityInfos = new List<QualityInfo>();
            mInfo.Cookie = new CookieInfo();
            mInfo.Cookie.Cookies = new CookieContainer();

            // YouTubeImpl fills the replacement MediaInfo, and that is the object the caller holds
            // once parse returns.
            YouTubeImpl youtubeParser = new YouTubeImpl();
            youtubeParser.parse(ref mInfo);
        }

        private void parseVkontakteLinks(ref MediaInfo mInfo, string htmlDocument)
        {
            string thumbnailUrl = string.Empty;
            // Thumbnail and title are optional; when one is not found, the value already in mInfo
            // is left as it was.
            WebParser.getHtmlElement(htmlDocument, "player_thumb\" src=\"", "\"/>", ref thumbnailUrl);
            if (!string.IsNullOrEmpty(thumbnailUrl))
            {
                mInfo.ThumbUrl = thumbnailUrl;
            }

            string title = string.Empty;
            WebParser.getHtmlElement(htmlDocument, "var video_title = '", "';", ref title);
            if (!string.IsNullOrEmpty(title))
            {
                title = decString(title);
                title = title.Replace('+', ' ');
                mInfo.Title = title;
            }

            VkontakteVariables vkVars = new VkontakteVariables();
            // Each variable is the text between its key and the next "&amp;", so the page must
            // list them as an HTML-escaped query string.
            vkVars.uid = parseFlashVar(htmlDocument, "uid=", "&amp;");
            vkVars.host = parseFlashVar(htmlDocument, "host=", "&amp;");
            vkVars.vtag = parseFlashVar(htmlDocument, "vtag=", "&amp;");
            vkVars.vkid = parseFlashVar(htmlDocument, "vkid=", "&amp;");
            vkVars.is_vk = parseFlashVar(htmlDocument, "is_vk=", "&amp;");
            vkVars.sd_link = parseFlashVar(htmlDocument, "sd_link=", "&amp;");
            vkVars.no_flv = parseFlashVar(htmlDocument, "no_flv=", "&amp;");
            vkVars.hd360_link = parseFlashVar(htmlDocument, "hd360_link=", "&amp;");
            vkVars.hd480_link = parseFlashVar(htmlDocument, "hd480_link=", "&amp;");
            vkVars.hd720_link = parseFlashVar(htmlDocument, "hd720_link=", "&amp;");
            // The leading ";" ties the match to the end of the preceding "&amp;", so a key that
            // merely ends in "hd=" is not taken.
            vkVars.hd = parseFlashVar(htmlDocument, ";hd=", "&amp;");

            QualityInfo videoInfo = null;
            string url = string.Empty;
            if (!string.IsNullOrEmpty(url = GetPathToFlv(vkVars)))
            {
                videoInfo = new QualityInfo();
                // The container is MP4 if "mp4" appears anywhere in the link, FLV otherwise.
                videoInfo.ContainetType = url.Contains("mp4") ? ContainerType.MP4 : ContainerType.FLV;
                videoInfo.QualityType = @"Низкое качество";
                // The link is moved to the vk.com domain and every "video" in it gains an "s", so
                // "/u00123/video/abc.flv" becomes "/u00123/videos/abc.flv".
                url = url.Replace("userapi.com", "vk.com");
                url = url.Replace("video", "videos");
                videoInfo.MediaUrl = url;
                mInfo.QualityInfos.Add(videoInfo);
            }

            // The HD tiers ask for 360, 480 and 720 and get the medium, high and HD labels; each
            // is added only when GetPathToHD returns a non-empty link.
            if (!string.IsNullOrEmpty(url = GetPathToHD(vkVars, VkontakteVariables.Resolutions._360)))
            {
                videoInfo = new QualityInfo();
                videoInfo.ContainetType = url.Contains("mp4") ? ContainerType.MP4 : ContainerType.FLV;
                videoInfo.QualityType = @"Среднее качество";
                url = url.Replace("userapi.com", "vk.com");
                url = url.Replace("video", "videos");
                videoInfo.MediaUrl = url;
                mInfo.QualityInfos.Add(videoInfo);
            }

            if (!string.IsNullOrEmpty(url = GetPathToHD(vkVars, VkontakteVariables.Resolutions._480)))
            {
                videoInfo = new QualityInfo();
                videoInfo.ContainetType = url.Contains("mp4") ? ContainerType.MP4 : ContainerType.FLV;
                videoInfo.QualityType = @"Высокое качество";
                url = url.Replace("userapi.com", "vk.com");
                url = url.Replace("video", "videos");
                videoInfo.MediaUrl = url;
                mInfo.QualityInfos.Add(videoInfo);
            }

            if (!string.IsNullOrEmpty(url = GetPathToHD(vkVars, VkontakteVariables.Resolutions._720)))
            {
                videoInfo = new QualityInfo();
                videoInfo.ContainetType = url.Contains("mp4") ? ContainerType.MP4 : ContainerType.FLV;
                videoInfo.QualityType = @"HD качество";
                url = url.Replace("userapi.com", "vk.com");
                url = url.Replace("video", "videos");
                videoInfo.MediaUrl = url;
                mInfo.QualityInfos.Add(videoInfo);
            }

            // Removing an item from the list being enumerated would make the next step of the loop
            // throw, so the loop stops right after the first removal and later entries get no size
            // lookup.
            foreach (QualityInfo qInfo in mInfo.QualityInfos)
            {
                if (string.IsNullOrEmpty(qInfo.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(qInfo);
                    break;
                }

                int mediaSize = 0;
                // FileSize is set only when the size request succeeds; otherwise it keeps its
                // earlier value.
                if (DownloadProcessor.getMediaSize(qInfo.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref mediaSize))
                {
                    qInfo.FileSize = mediaSize;
                }
            }
        }

        private string GetUid6(VkontakteVariables vkVars)
        {
            // Left-pads uid with zeros to at least five characters: "123" becomes "00123", while
            // "1234567" is kept unchanged.
            string result = vkVars.uid;
            while (result.Length < 5)
            {
                result = "0" + result;
            }
            return result;
        }

        private string GetBaseHost(VkontakteVariables vkVars)
        {
            // is_vk "1" selects vk.com; any other value selects vkontakte.ru.
            if (!vkVars.is_vk.Equals("1")) return "vkontakte.ru/";
            return "vk.com/";
        }

        private string GetHost(VkontakteVariables vkVars)
        {
            if (vkVars.host.Contains("http")) return vkVars.host;
            else return "http://cs" + vkVars.host + "." + GetBaseHost(vkVars);
        }

        private string GetPathToFlv(VkontakteVariables vkVars)
        {
            // Order of preference: the 240 MP4 when no_flv is "1", then a direct sd_link, then a
            // link built from uid, host and vtag.
            if (vkVars.no_flv.Equals("1")) return GetPathToHD(vkVars, VkontakteVariables.Resolutions._240);
            if (!string.IsNullOrEmpty(vkVars.sd_link)) return vkVars.sd_link;
            // int.Parse throws FormatException when uid is empty or not an integer; a uid of zero
            // or below points to the assets folder on the bare host.
            if (int.Parse(vkVars.uid) <= 0) return "http://" + vkVars.host + "/assets/videos/" + vkVars.vtag + vkVars.vkid + ".vk.flv";
            return GetHost(vkVars) + "u" + GetUid6(vkVars) + "/video/" + vkVars.vtag + ".flv";
        }

        private string GetPathToHD(VkontakteVariables vkVars, VkontakteVariables.Resolutions rez)
        {
            // A direct link for the requested resolution wins over a built one; _240 has no direct
            // link and is always built.
            if (!string.IsNullOrEmpty(vkVars.hd360_link) && (rez == VkontakteVariables.Resolutions._360)) return vkVars.hd360_link;
            if (!string.IsNullOrEmpty(vkVars.hd480_link) && (rez == VkontakteVariables.Resolutions._480)) return vkVars.hd480_link;
            if (!string.IsNullOrEmpty(vkVars.hd720_link) && (rez == VkontakteVariables.Resolutions._720)) return vkVars.hd720_link;
            // Returns null for non-positive uid or when the requested ordinal exceeds hd; with hd
            // "1", _480 (ordinal 2) yields null while _360 is built. hd must also parse as an
            // integer here.
            if ((int.Parse(vkVars.uid) <= 0) || ((int)rez > int.Parse(vkVars.hd))) return null;
            // The default covers _240, the one value the switch leaves out.
            string resolution = "240";
            switch (rez)
            {
                case VkontakteVariables.Resolutions._360:
                    resolution = "360";
                    break;
                case VkontakteVariables.Resolutions._480:
                    resolution = "480";
                    break;
                case VkontakteVariables.Resolutions._720:
                    resolution = "720";
                    break;
            }

            return GetHost(vkVars) + "u" + GetUid6(vkVars) + "/video/" + vkVars.vtag + "." + resolution + ".mp4";
        }

        private string decString(string str)
        {
            string result = str.Replace(@"\u00", "%");
            result = Uri.UnescapeDataString(result);
            result = Uri.UnescapeDataString(result);
            return result;
        }

        private string parseFlashVar(string htmlDoc, string first, string second)
        {
            string result = string.Empty;
            // The result starts as an empty string and is whatever getHtmlElement leaves in it.
            WebParser.getHtmlElement(htmlDoc, first, second, ref result);
            return result;
        }
    }
}
