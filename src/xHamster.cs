/*
 * Fetches a video page with the caller's proxy and cookies, then takes the title, the thumbnail
 * from the player's single-quoted 'image' setting and the stream from its 'file' setting. The
 * stream becomes one Normal entry. Cookies set by the page are stored back first, so the size
 * lookups that close the method send them. An unreadable page or an empty 'file' value throws
 * ParsingException.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class xHamster : IVideoHoster
    {
        /// <summary>
        /// Reads the page and adds the player's link, FLV or MP4 by its extension.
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

            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "<title>", "</title>", ref title);
            mInfo.Title = title;

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "'image':'", "'", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            String mediaUrl = String.Empty;
            WebParser.getHtmlElement(source, "'file':'", "'", ref mediaUrl);

            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            // Any .mp4 anywhere in the link, query included, makes it MP4 and everything else
            // counts as FLV: .../123.mp4?s=0 gives MP4, while .../123.flv or a link with no
            // extension gives FLV.
            qInfo.ContainetType = mediaUrl.Contains(".mp4") ? ContainerType.MP4 : ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);

            // FileSize is filled for each entry that has a link; the first entry without one is
            // removed and the loop ends there.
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
