/*
 * Fills a MediaInfo from a video page whose player settings sit in JSON text. It downloads the
 * page, reads the title, thumbnail and duration, and adds an MP4 entry for each of three quality
 * keys the page holds. If no entry results, it throws ParsingException. Otherwise each entry's
 * size is asked for with a HEAD request through the same proxy and cookies.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class PornhubImpl : IVideoHoster
    {
        /// <summary>
        /// Reads the page's flashvars JSON and adds an MP4 link for each of 240p, 480p and 720p it holds.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            String source = String.Empty;
            CookieContainer _cookies = mInfo.Cookie.Cookies;

            if (!DownloadProcessor.requestSource(mInfo.PageUrl,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref source))
            {
                throw new ParsingException();
            }

            // Stored back so that the HEAD requests below reuse the cookies this page set.
            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "\"video_title\":\"", "\"", ref title);
            // JSON writes "/" as "\/".
            mInfo.Title = title.Replace("\\/", "/");

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "\"image_url\":\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl.Replace("\\/", "/");

            // The duration is given in seconds.
            String duration = String.Empty;
            WebParser.getHtmlElement(source, "\"video_duration\":\"", "\"", ref duration);
            // totalSeconds gives 0 for a missing or unreadable value, and the cast drops the
            // fraction: "125.9" becomes 125, and "2:05" becomes 125.
            mInfo.Duration = (int)WebParser.totalSeconds(duration);

            // Each row pairs a JSON key with the label given to its link and yields at most one
            // entry, added in this order from Low to High.
            String[,] qualities = { { "quality_240p", "Low" }, { "quality_480p", "Normal" },
                                   { "quality_720p", "High" } };
            for (int i = 0; i < qualities.GetLength(0); i++)
            {
                String mediaUrl = String.Empty;
                // With quality_240p and quality_720p present but quality_480p absent, two entries
                // are added: Low, then High, each with "\/" turned into "/".
                WebParser.getHtmlElement(source, "\"" + qualities[i, 0] + "\":\"", "\"", ref mediaUrl);
                if (!String.IsNullOrEmpty(mediaUrl))
                {
                    QualityInfo qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.MP4;
                    qInfo.QualityType = qualities[i, 1];
                    qInfo.MediaUrl = mediaUrl.Replace("\\/", "/");
                    mInfo.QualityInfos.Add(qInfo);
                }
            }

            // Counts the whole collection, so entries already in mInfo before the call also keep
            // this from throwing.
            if (mInfo.QualityInfos.Count == 0)
            {
                throw new ParsingException();
            }

            // An entry with no link is removed and the loop ends there, so later entries get no
            // size. FileSize is set only when the HEAD answer has a Content-Length.
            foreach (QualityInfo item in mInfo.QualityInfos)
            {
                if (String.IsNullOrEmpty(item.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(item);
                    break;
                }

                Int32 size = 0;
                if (DownloadProcessor.getMediaSize(item.MediaUrl, mInfo.Proxy.ProxyUrl,
                                        mInfo.Proxy.ProxyLogin,
                                        mInfo.Proxy.ProxyPassword,
                                        mInfo.Cookie.Cookies, ref size))
                {
                    item.FileSize = size;
                }
            }
        }
    }
}
