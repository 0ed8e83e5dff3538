/*
 * Fills a MediaInfo from a video page that lists its segments. After the title and thumbnail are
 * read, each segment key in the page's segs block becomes a v2.tudou.com lookup. Each lookup's
 * reply supplies one FLV link, labelled from its playtype parameter. All fetches share the
 * caller's proxy and cookie jar, and any failed fetch throws ParsingException. The links are then
 * sized, and the shared download settings are switched to one chunk on a single thread.
 */
using System;
using System.Net;
using CommonLib;
using System.Collections.Generic;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class Tudou : IVideoHoster
    {
        #region IVideoHoster Members

        public void parse(ref MediaInfo mInfo)
        {
            String pageSource = string.Empty;

            CookieContainer cc = mInfo.Cookie.Cookies;

            if (!DownloadProcessor.requestSource(
                mInfo.PageUrl,
                mInfo.Proxy.ProxyUrl,
                mInfo.Proxy.ProxyLogin,
                mInfo.Proxy.ProxyPassword,
                null,
                ref cc,
                ref pageSource))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = cc;


            string title = string.Empty;
            WebParser.getHtmlElement(pageSource, "<title>", "</title>", ref title);
            mInfo.Title = title;

            string thumb = string.Empty;
            WebParser.getHtmlElement(pageSource, ",pic: '", "'", ref thumb);
            mInfo.ThumbUrl = thumb;

            // pageSource is overwritten with the segs block (the text between segs: and oid), so
            // the split below sees only that block.
            WebParser.getHtmlElement(pageSource, "segs:", "oid", ref pageSource);
            string[] split = pageSource.Split(new string[] { "\"k\"" }, StringSplitOptions.None);

            List<string> VideoMediaReferers = new List<string>();

            string videoUrlId = string.Empty;

            for (int i = 0; i < split.Length; i++)
            {
                if (i != 0)
                {
                    WebParser.getHtmlElement(split[i], ":", ",", ref videoUrlId);
                    VideoMediaReferers.Add("http://v2.tudou.com/f?id=" + videoUrlId);
                }
            }

            string mediaUrl = string.Empty;

            CommonLib.QualityInfo videoQi = null;
            foreach (string vUrl in VideoMediaReferers)
            {
                if (!DownloadProcessor.requestSource(
                    vUrl,
                    mInfo.Proxy.ProxyUrl,
                    mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword,
                    null,
                    ref cc,
                    ref pageSource))
                {
                    throw new ParsingException();
                }

                mInfo.Cookie.Cookies = cc;


                // The link is the reply's first text between > and <. pageSource and mediaUrl are
                // overwritten on every pass.
                WebParser.getHtmlElement(pageSource, ">", "<", ref mediaUrl);
                videoQi = new CommonLib.QualityInfo();
                videoQi.ContainetType = CommonLib.ContainerType.FLV;
                videoQi.QualityType = getType(mediaUrl);
                videoQi.MediaUrl = mediaUrl;
                mInfo.QualityInfos.Add(videoQi);
            }
            
            // A copy is walked, so every empty URL is removed and the loop goes on to the rest.
            foreach (CommonLib.QualityInfo qInfo in mInfo.QualityInfos.ToArray())
            {
                if (string.IsNullOrEmpty(qInfo.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(qInfo);
                    continue;
                }

                // FileSize is set only when the probe succeeds; otherwise it keeps its previous
                // value.
                int res = 0;
                if (DownloadProcessor.getMediaSize(
                    qInfo.MediaUrl,
                    mInfo.Proxy.ProxyUrl,
                    mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword,
                    mInfo.Cookie.Cookies,
                    ref res))
                {
                    qInfo.FileSize = res;
                }
            }

            // Both values are static settings in CommonLib.Constants, so they apply to whatever
            // runs after this parse, not only to this video.
            CommonLib.Constants.MAX_CHUNK_COUNT = 1;
            CommonLib.Constants.DOWNLOAD_METHOD_TYPE = CommonLib.DownloadMethodType.SingleThreaded;

        }

        #endregion

        /// <summary>
        /// Labels playtype=1 to 5 as Low, Normal, Good, High and Best, tested in that order as
        /// plain substrings. A URL with none of them is labelled Good.
        /// </summary>
        private String getType(String vUrl)
        {
            if (vUrl.Contains("playtype=1"))
            {
                return "Low";
            }
            else if (vUrl.Contains("playtype=2"))
            {
                return "Normal";
            }
            else if (vUrl.Contains("playtype=3"))
            {
                return "Good";
            }
            else if (vUrl.Contains("playtype=4"))
            {
                return "High";
            }
            else if (vUrl.Contains("playtype=5"))
            {
                return "Best";
            }
            return "Good";
        }
    }

}
