/*
 * Fills a MediaInfo from a video page by fetching the page through the caller's proxy and cookie
 * jar. If the page embeds a YouTube item, the work is handed to YouTubeImpl. Otherwise the page is
 * scraped for its title, duration and thumbnail, and each branch adds at most two MP4 links,
 * labelled Normal and High. Two page layouts are handled: one with a plain mediaURL= parameter,
 * and one with an escaped JSON-like media block. The links are then probed for their sizes with
 * the same proxy and cookies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CommonLib;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class MetacafeImpl : IVideoHoster
    {

        #region IVideoHoster Members

        /// <summary>
        /// mInfo supplies PageUrl, the proxy and the cookies, and is filled in place. A failed page
        /// request throws ParsingException. A MovieClips.com page, or a YouTube page with no id,
        /// returns with nothing added.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            string pageSource = string.Empty;

            // The jar is copied into a local because requestSource takes it by ref. It is written
            // back to mInfo after the call so cookies set by the page are kept for the size
            // probes.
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

            // Both markers must be present. The id is the text after var itemID = 'yt- up to the
            // next quote, so var itemID = 'yt-abc123' gives abc123.
            if (pageSource.Contains("youtube") && pageSource.Contains("var itemID = 'yt-"))
            {
				string ID = string.Empty;
				WebParser.getHtmlElement(pageSource, "var itemID = 'yt-", "'", ref ID);
                if (!string.IsNullOrEmpty(ID))
                {
                    // Both the redirect and the page address are set to the watch URL before the
                    // same mInfo is passed on, so the delegated parse receives the watch URL as
                    // PageUrl.
                    mInfo.RedirectUrl = "http://www.youtube.com/watch?v=" + ID;
                    mInfo.PageUrl = "http://www.youtube.com/watch?v=" + ID;
                    VideoHosts.YouTubeImpl yt = new YouTubeImpl();
                    yt.parse(ref mInfo);
                }
                else
                    return;
            }
            else
            {
                string title = string.Empty;
                string duration = string.Empty;
                string thumbnail = string.Empty;

                // Pages carrying this exact MovieClips.com submitter link are skipped: no title,
                // duration or links are set and no exception is thrown.
                if (!pageSource.Contains("<a class=\"ga SubmitterClick\" href=\"/movieclips/\" title=\"MovieClips.com\">MovieClips.com</a>"))
                {
                    // The title comes from the itemTitle JSON field first, and falls back to the
                    // HTML title element when that yields nothing.
                    WebParser.getHtmlElement(pageSource, "itemTitle\":\"", "\"", ref title);
                    if (string.IsNullOrEmpty(title))
                        WebParser.getHtmlElement(pageSource, "<title>", "</title>", ref title);
                    mInfo.Title = title;

                    WebParser.getHtmlElement(pageSource, "duration=", "&LEID", ref duration);
                    // Duration is the text between duration= and &LEID, turned into seconds by
                    // totalSeconds and truncated by the int cast.
                    mInfo.Duration = (int)WebParser.totalSeconds(duration);

                    WebParser.getHtmlElement(pageSource, "link rel=\"image_src\" href=\"", "\"", ref thumbnail);
                    mInfo.ThumbUrl = thumbnail;

                    string key = string.Empty;
                    string mediaUri = string.Empty;

                    // The return value picks the layout. When mediaURL= ... &gdaKey is not found,
                    // the block between mediaURL and &post is decoded in place and searched for
                    // escaped \/ItemFiles\/ paths and key/value pairs instead.
                    if (!WebParser.getHtmlElement(pageSource, "mediaURL=", "&gdaKey", ref mediaUri))
                    {
                        WebParser.getHtmlElement(pageSource, "mediaURL", "&post", ref mediaUri);
                        HexProcessor.fromUTF8toString(mediaUri, ref mediaUri);
                        string regURI = string.Empty;
                        // regURI is the text after the first \/ItemFiles\/ up to the next "," and
                        // regKey is the first key value, which still holds its "," value ":" join.
                        WebParser.getHtmlElement(mediaUri, "\\/ItemFiles\\/", "\",\"", ref regURI);

                        string regKey = string.Empty;
                        WebParser.getHtmlElement(mediaUri, "key\":\"", "\"}", ref regKey);

                        if (!string.IsNullOrEmpty(regURI) && !string.IsNullOrEmpty(regKey))
                        {
                            // A block {"key":"name","value":"val"} yields regKey
                            // name","value":"val. The Replace turns that into name=val, so the
                            // link ends in ?name=val after the file path.
                            CommonLib.QualityInfo o = new CommonLib.QualityInfo()
                            {
                                ContainetType = CommonLib.ContainerType.MP4,
                                QualityType = "Normal",
                                MediaUrl = "http://v.mccont.com/ItemFiles/" + regURI + "?" + regKey.Replace("\",\"value\":\"", "=")
                            };

                            mInfo.QualityInfos.Add(o);
                        }

                        bool hdExist = false;
                        WebParser.isExpressionExist(mediaUri, "highDefinitionMP4", ref hdExist);

                        if (hdExist)
                        {
                            // mediaUri is reused as the target, so the next two lookups search
                            // only the text this call returns for the highDefinitionMP4 marker (no
                            // end marker is given).
                            WebParser.getHtmlElement(mediaUri, "highDefinitionMP4\"", null, ref mediaUri);
                            WebParser.getHtmlElement(mediaUri, "\\/ItemFiles\\/", "\",\"", ref regURI);
                            WebParser.getHtmlElement(mediaUri, "key\":\"", "\"}", ref regKey);

                            if (!string.IsNullOrEmpty(regURI) && !string.IsNullOrEmpty(regKey))
                            {
                                CommonLib.QualityInfo o = new CommonLib.QualityInfo()
                                {
                                    ContainetType = CommonLib.ContainerType.MP4,
                                    QualityType = "High",
                                    MediaUrl = "http://v.mccont.com/ItemFiles/" + regURI + "?" + regKey.Replace("\",\"value\":\"", "=")
                                };

                                mInfo.QualityInfos.Add(o);
                            }
                        }
                    }
                    else
                    {
                        // In this layout the decoded mediaURL value is the link itself. Its key is
                        // the page's &gdaKey= value, appended as the __gda__ query parameter.
                        HexProcessor.fromUTF8toString(mediaUri, ref mediaUri);
                        WebParser.getHtmlElement(pageSource, "&gdaKey=", "&post", ref key);

                        if (!string.IsNullOrEmpty(mediaUri) && !string.IsNullOrEmpty(key))
                        {
                            CommonLib.QualityInfo o = new CommonLib.QualityInfo()
                            {
                                ContainetType = CommonLib.ContainerType.MP4,
                                QualityType = "Normal",
                                MediaUrl = mediaUri + "?__gda__=" + key
                            };

                            mInfo.QualityInfos.Add(o);
                        }

                        bool hdExist = false;
                        // Here the HD check searches the whole page, not the decoded value.
                        WebParser.isExpressionExist(pageSource, "highDefinitionMP4", ref hdExist);

                        if (hdExist)
                        {
                            string regURI = string.Empty;
                            string regKey = string.Empty;

                            // The HD block is the page text between highDefinitionMP4 and the
                            // following mediaURL=. It is then decoded and searched for path and
                            // key like the other layout.
                            WebParser.getHtmlElement(pageSource, "highDefinitionMP4", "mediaURL=", ref mediaUri);
                            HexProcessor.fromUTF8toString(mediaUri, ref mediaUri);
                            WebParser.getHtmlElement(mediaUri, "\\/ItemFiles\\/", "\",\"", ref regURI);
                            WebParser.getHtmlElement(mediaUri, "key\":\"", "\"}", ref regKey);

                            if (!string.IsNullOrEmpty(regURI) && !string.IsNullOrEmpty(regKey))
                            {
                                CommonLib.QualityInfo o = new CommonLib.QualityInfo()
                                {
                                    ContainetType = CommonLib.ContainerType.MP4,
                                    QualityType = "High",
                                    MediaUrl = "http://v.mccont.com/ItemFiles/" + regURI + "?" + regKey.Replace("\",\"value\":\"", "=")
                                };

                                mInfo.QualityInfos.Add(o);
                            }
                        }
                    }

                    // Because the loop ends right after a removal, at most one empty link is
                    // dropped, and links after it get no size.
                    foreach (CommonLib.QualityInfo qInfo in mInfo.QualityInfos)
                    {
                        if (string.IsNullOrEmpty(qInfo.MediaUrl))
                        {
                            mInfo.QualityInfos.Remove(qInfo);
                            break;
                        }

                        int res = 0;
                        // FileSize is set only when the probe succeeds; otherwise it keeps its
                        // previous value.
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
                }
            }

        }

        #endregion
    }
}
