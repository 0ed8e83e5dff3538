/*
 * Fetches a video page with the caller's proxy and cookies, then reads the title and values out of
 * its flashvars text, where each value runs from its name= to the next &. The percent-decoded
 * flv_url becomes the Normal FLV entry, and a page without it throws ParsingException. The link
 * passed to html5player.setVideoUrlHigh, when present, adds an optional High MP4 entry. Sizes are
 * then looked up for the entries, sending the cookies the page set.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class xVideos : IVideoHoster
    {
        /// <summary>
        /// Reads the page and adds the FLV link from its flashvars, then the high MP4 link when
        /// the page sets one.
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
            // The thumbnail is kept as it was cut out, without the decoding that the FLV link
            // gets.
            WebParser.getHtmlElement(source, "url_bigthumb=", "&", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            String mediaUrl = String.Empty;
            WebParser.getHtmlElement(source, "flv_url=", "&", ref mediaUrl);

            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            // The link is percent-encoded inside the flashvars.
            mediaUrl = Uri.UnescapeDataString(mediaUrl);

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);

            String highUrl = String.Empty;
            WebParser.getHtmlElement(source, "html5player.setVideoUrlHigh('", "'", ref highUrl);
            // A page without the call gets no High entry; the high link is used as written, not
            // decoded.
            if (!String.IsNullOrEmpty(highUrl))
            {
                qInfo = new QualityInfo();
                qInfo.ContainetType = ContainerType.MP4;
                qInfo.QualityType = "High";
                qInfo.MediaUrl = highUrl;
                mInfo.QualityInfos.Add(qInfo);
            }

            // Entries before the first one without a link get sizes; that entry is removed and the
            // loop stops.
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
