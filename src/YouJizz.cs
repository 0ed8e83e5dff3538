/*
 * Fills a MediaInfo from two pages. The numeric id at the end of PageUrl is read first. The video
 * page then supplies the title, and the embed page built from the id supplies one link. Both
 * requests share one cookie container and the request's proxy. The single Normal entry is marked
 * MP4 or FLV from its link, and its size is asked for with a HEAD request.
 */
using CommonLib;
using System;
using System.Net;
using System.Text.RegularExpressions;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class YouJizz : IVideoHoster
    {
        /// <summary>
        /// Reads the title from the page and one FLV or MP4 link from the embed page of the
        /// address's id; throws ParsingException when a page or the link is missing.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            String source = String.Empty;
            CookieContainer _cookies = mInfo.Cookie.Cookies;

            //http://www.youjizz.com/videos/title-123456.html
            Match idMatch = Regex.Match(mInfo.PageUrl, @"-(\d+)\.html");
            // Checked before any request, so an address without the -digits.html ending fails
            // without network traffic.
            if (!idMatch.Success)
            {
                throw new ParsingException();
            }

            if (!DownloadProcessor.requestSource(mInfo.PageUrl,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref source))
            {
                throw new ParsingException();
            }

            // Stored back so that the embed request below and the size requests later send the
            // cookies this page set.
            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "<title>", "</title>", ref title);
            mInfo.Title = title;

            //http://www.youjizz.com/videos/embed/123456
            String url = "http://www.youjizz.com/videos/embed/" + idMatch.Groups[1].Value;
            // The same container goes with this second request. The source variable is overwritten
            // with the embed page, so the title must be read before this call.
            if (!DownloadProcessor.requestSource(url,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref source))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            String mediaUrl = String.Empty;
            // Text inside the first encodeURIComponent(" call up to the next quote, used as it
            // stands without decoding.
            WebParser.getHtmlElement(source, "encodeURIComponent(\"", "\"", ref mediaUrl);
            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            // An ordinal, case-sensitive test anywhere in the link: .../v.mp4?x=1 is MP4, while
            // any other link, .MP4 included, is FLV.
            qInfo.ContainetType = mediaUrl.Contains(".mp4") ? ContainerType.MP4 : ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);

            // An entry with no link is removed and the loop stops, leaving later entries without a
            // size. A size is stored only when the HEAD answer gives a length.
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
