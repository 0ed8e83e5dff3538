/*
 * Fills a MediaInfo from two pages. It takes the title, duration, thumbnail and clip id from the
 * watch page. It then fetches the player page for that clip and reads the mobile, hd and sd stream
 * URLs from its embedded JSON. Entries are added in the order Low, High, Normal, and only for
 * blocks that exist and contain a URL. Each entry then gets a size probe. Unlike the other two
 * parsers here, it does not touch the shared chunk and download-method settings.
 */
#region

using System.Net;
using CommonLib;
using WebProcessor;

#endregion

namespace ParserLib.VideoHosts
{
    internal class VimeoImpl : IVideoHoster
    {
        #region Public Methods and Operators

        public void parse(ref MediaInfo mInfo)
        {
            string data = string.Empty;
            CookieContainer tmpCookies = mInfo.Cookie.Cookies;
            if (
                !DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword, null, ref tmpCookies, ref data))
                throw new ParsingException();
            mInfo.Cookie.Cookies = tmpCookies;

            string title = string.Empty;
            // This takes the first "title" key in the page data, which may belong to any JSON
            // object that appears first.
            WebParser.getHtmlElement(data, "\"title\":\"", "\"", ref title);
            mInfo.Title = title;

            string duration = string.Empty;
            WebParser.getHtmlElement(data, "video:duration\" content=\"", "\"", ref duration);
            // A missing or non-numeric duration leaves an empty or invalid string, and the parse
            // fails. That failure is turned into a duration of 0 instead of ending the parse.
            try
            {
                mInfo.Duration = int.Parse(duration);
            }
            catch
            {
                mInfo.Duration = 0;
            }

            string thumbImg = string.Empty;
            WebParser.getHtmlElement(data, "\"thumbnailUrl\" content=\"", "\"", ref thumbImg);
            if (thumbImg != null)
                mInfo.ThumbUrl = thumbImg;

            string videoid = string.Empty;
            // The clip id ends at the next quote, and Trim removes surrounding whitespace. An
            // empty id still gives a player URL with no id, and the result depends on what that
            // request returns.
            WebParser.getHtmlElement(data, "clip_id=", "\"", ref videoid);
            videoid = videoid.Trim();

            string dataPageUrl = "http://player.vimeo.com/video/" + videoid;
            // This overwrites data with the player page, so every search below reads the player
            // page and not the watch page.
            if (
                !DownloadProcessor.requestSource(dataPageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword, null, ref tmpCookies, ref data))
                throw new ParsingException();
            mInfo.Cookie.Cookies = tmpCookies;

            if (data.Contains("\"mobile\":"))
            {
                string strMoblie = string.Empty;
                // This cuts from the "mobile": key to the first "}" and then looks for a "url"
                // field only inside that slice. A nested object before the URL would cut the slice
                // short, and no Low entry would be added.
                WebParser.getHtmlElement(data, "\"mobile\":", "}", ref strMoblie);
                if (!string.IsNullOrEmpty(strMoblie))
                {
                    WebParser.getHtmlElement(strMoblie, "\"url\":\"", "\"", ref strMoblie);
                    if (!string.IsNullOrEmpty(strMoblie))
                    {
                        var qInfo = new QualityInfo();
                        qInfo.ContainetType = ContainerType.mp4;
                        qInfo.QualityType = "Low";
                        qInfo.MediaUrl = strMoblie;
                        mInfo.QualityInfos.Add(qInfo);
                    }
                }
            }

            if (data.Contains("\"hd\":{\"profile\""))
            {
                string strHd = string.Empty;
                // This uses the same two-step cut as the mobile block, but it is anchored on
                // "hd":{"profile" so that only an hd object with a profile field matches.
                WebParser.getHtmlElement(data, "\"hd\":{\"profile\"", "}", ref strHd);
                if (!string.IsNullOrEmpty(strHd))
                {
                    WebParser.getHtmlElement(strHd, "\"url\":\"", "\"", ref strHd);
                    if (!string.IsNullOrEmpty(strHd))
                    {
                        var qInfo = new QualityInfo();
                        qInfo.ContainetType = ContainerType.mp4;
                        qInfo.QualityType = "High";
                        qInfo.MediaUrl = strHd;
                        mInfo.QualityInfos.Add(qInfo);
                    }
                }
            }

            if (data.Contains("\"sd\":{\"profile\""))
            {
                string strSd = string.Empty;
                WebParser.getHtmlElement(data, "\"sd\":{\"profile\"", "}", ref strSd);
                if (!string.IsNullOrEmpty(strSd))
                {
                    WebParser.getHtmlElement(strSd, "\"url\":\"", "\"", ref strSd);
                    if (!string.IsNullOrEmpty(strSd))
                    {
                        var qInfo = new QualityInfo();
                        qInfo.ContainetType = ContainerType.mp4;
                        qInfo.QualityType = "Normal";
                        qInfo.MediaUrl = strSd;
                        mInfo.QualityInfos.Add(qInfo);
                    }
                }
            }

            // Only the first entry with an empty URL is removed before the loop exits. The three
            // blocks above never add an empty URL, so in practice every entry is probed.
            for (int i = 0; i < mInfo.QualityInfos.Count; i++)
            {
                if (string.IsNullOrEmpty(mInfo.QualityInfos[i].MediaUrl))
                {
                    mInfo.QualityInfos.RemoveAt(i);
                    break;
                }

                int fileSize = 0;
                if (
                    DownloadProcessor.getMediaSize(mInfo.QualityInfos[i].MediaUrl, mInfo.Proxy.ProxyUrl,
                        mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref fileSize))
                    mInfo.QualityInfos[i].FileSize = fileSize;
            }
        }

        #endregion
    }
}
