/*
 * Fills a MediaInfo from a page whose player settings are JSON text. It downloads the page, reads
 * the title and thumbnail, and adds the required video_url link as Normal. It adds the optional
 * quality_480p link as High. Every link has its "\/" escapes undone, and each entry's size is then
 * asked for with HEAD through the same proxy and cookies.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class Tube8 : IVideoHoster
    {
        /// <summary>
        /// Reads the page's flashvars JSON and adds its MP4 link, then the 480p one when present.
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

            // Stored back so the size requests below carry the cookies this page set.
            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "\"video_title\":\"", "\"", ref title);
            // JSON writes "/" as "\/".
            mInfo.Title = title.Replace("\\/", "/");

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "\"image_url\":\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl.Replace("\\/", "/");

            String mediaUrl = String.Empty;
            // The first video_url value, up to the next quote; without it the page counts as
            // unparsed.
            WebParser.getHtmlElement(source, "\"video_url\":\"", "\"", ref mediaUrl);

            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.MP4;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl.Replace("\\/", "/");
            mInfo.QualityInfos.Add(qInfo);

            String highUrl = String.Empty;
            // Optional. When missing, the page yields a single entry; when present, a second entry
            // labeled High follows the Normal one.
            WebParser.getHtmlElement(source, "\"quality_480p\":\"", "\"", ref highUrl);
            if (!String.IsNullOrEmpty(highUrl))
            {
                qInfo = new QualityInfo();
                qInfo.ContainetType = ContainerType.MP4;
                qInfo.QualityType = "High";
                qInfo.MediaUrl = highUrl.Replace("\\/", "/");
                mInfo.QualityInfos.Add(qInfo);
            }

            // An entry with no link is removed and the loop ends there, leaving later entries
            // without a size. FileSize changes only when the HEAD answer has a Content-Length.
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
