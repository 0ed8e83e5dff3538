/*
 * Fills a MediaInfo from a page with a Flash player. It downloads the page with the request's
 * proxy and cookies, then copies the og:title and og:image meta values. It takes one FLV link from
 * the player's flashvars text and decodes it, then asks for each entry's size with a HEAD request.
 */
using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class Watchme : IVideoHoster
    {
        /// <summary>
        /// Reads title, thumbnail and one FLV link (from the player's flashvars) from the page;
        /// throws ParsingException when the page or the link is missing.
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

            // Kept so the size requests below send the cookies this page set.
            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "og:title\" content=\"", "\"", ref title);
            mInfo.Title = title;

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "og:image\" content=\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            // The link is the flashvars' percent-encoded "file" value, up to the next '&', or to the
            // flashvars' closing quote when it is the last one.
            String flashvars = String.Empty;
            // Result is the text after the word flashvars up to the next '>'; for example
            // ="file=http%3A%2F%2Fh%2Fv.flv&autostart=true".
            WebParser.getHtmlElement(source, "flashvars", ">", ref flashvars);
            String mediaUrl = String.Empty;
            // In that example, this search gives http%3A%2F%2Fh%2Fv.flv. When file is the last
            // pair, no '&' follows, so the call returns false with an empty result and the quote
            // search runs instead.
            if (!WebParser.getHtmlElement(flashvars, "file=", "&", ref mediaUrl))
            {
                WebParser.getHtmlElement(flashvars, "file=", "\"", ref mediaUrl);
            }
            // Empty when the page has no flashvars or when they hold no file= pair.
            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = Uri.UnescapeDataString(mediaUrl);
            mInfo.QualityInfos.Add(qInfo);

            // An entry with no link is removed and the loop stops, so later entries get no size. A
            // size is set only when the HEAD answer carried a Content-Length.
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
