/*
 * Fills a MediaInfo from a page that plays its video in an HTML video tag. It downloads the page
 * with the request's proxy and cookies, then takes the title from the heading and the thumbnail
 * from the poster attribute. It adds one Normal MP4 entry for the source tag typed video/mp4 and
 * looks up each entry's size with a HEAD request.
 */
using CommonLib;
using System;
using System.Net;
using System.Text.RegularExpressions;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class RedTubeImpl : IVideoHoster
    {
        /// <summary>
        /// Reads the page and adds the MP4 link of its video tag.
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

            // Kept so the HEAD requests below send the cookies this page set.
            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            // Text between the opening h1 tag with exactly this class attribute and the next
            // closing h1, kept as it stands, whitespace included.
            WebParser.getHtmlElement(source, "<h1 class=\"videoTitle\">", "</h1>", ref title);
            mInfo.Title = title;

            String thumbUrl = String.Empty;
            // The first poster attribute anywhere in the page; the thumbnail is empty when there
            // is none.
            WebParser.getHtmlElement(source, "poster=\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            // The src of the source tag whose type is video/mp4; other types may come before it.
            String mediaUrl = Regex.Match(source, "<source src=\"([^\"]*)\" type=\"video/mp4\"").Groups[1].Value;

            // A failed match leaves Groups[1].Value empty, so a page without such a tag, or with
            // its attributes in another order, ends here.
            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.MP4;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);

            // An entry with no link is removed and the loop stops, so later entries get no size. A
            // size is stored only when the HEAD answer gives a length.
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
