/*
 * Scrapes a video page to fill the shared MediaInfo with a title, thumbnail, optional duration and
 * up to two MP4 quality entries, then probes the size of each entry. The page source decides the
 * path. If it embeds a "var cnf='...'" address, that XML config is fetched and read tag by tag.
 * Otherwise the text after "config.php" is appended to a fixed player address, and the returned
 * text is scanned for "file:" entries. Cookies are carried in one container that is written back
 * to mInfo after the page request and after the XML config request. A failed request or a missing
 * config reference throws ParsingException.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class Anitube : IVideoHoster
    {
        /// <summary>
        /// Only members of mInfo are changed, and QualityInfos is appended to without being
        /// cleared, so any entries already in it also go through the final sizing loop.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            String source = String.Empty;
            // _cookies starts as mInfo's container and is passed by ref, so requestSource may hand
            // back a different container; the write-backs keep mInfo pointing at the current one.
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

            String configUrl = String.Empty;
            // An empty configUrl after this search selects the config.php branch. A non-empty one
            // is used directly as the address of the XML config.
            WebParser.getHtmlElement(source, "var cnf='", "'", ref configUrl);

            if (String.IsNullOrEmpty(configUrl))
            {
                String url = String.Empty;
                // Captures only the remainder after "config.php" up to the closing quote. It is
                // appended to the fixed player path below, so it must carry its own leading
                // characters, such as a query.
                WebParser.getHtmlElement(source, "config.php", "\"", ref url);

                if (String.IsNullOrEmpty(url))
                {
                    throw new ParsingException();
                }

                url = "http://www.anitube.se/player/config.php" + url;

                // The config body is read into configUrl, so from here on that variable holds
                // downloaded text, not an address.
                if (!DownloadProcessor.requestSource(url,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref configUrl))
                {
                    throw new ParsingException();
                }

                String title = String.Empty;
                // In this branch the title comes from the original page's own title tag and is
                // stored even when empty.
                WebParser.getHtmlElement(source, "<title>", "</title>", ref title);
                mInfo.Title = title;

                String thumbUrl = String.Empty;
                // The thumbnail is only overwritten when the config actually contains an image
                // entry.
                WebParser.getHtmlElement(configUrl, "image: \"", "\"", ref thumbUrl);
                if (!String.IsNullOrEmpty(thumbUrl))
                {
                    mInfo.ThumbUrl = thumbUrl;
                }

                String mediaUrl = String.Empty;
                int end = 0;
                // This overload also reports a position in end. Substring(end) below uses it to
                // drop the text up to that point, so the next "file:" search finds a later
                // occurrence instead of the same one.
                WebParser.getHtmlElement(configUrl, "file: \"", "\"", ref mediaUrl, ref end);

                if (!String.IsNullOrEmpty(mediaUrl))
                {
                    QualityInfo qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.MP4;
                    qInfo.QualityType = "Normal";
                    qInfo.MediaUrl = mediaUrl;

                    mInfo.QualityInfos.Add(qInfo);
                }

                configUrl = configUrl.Substring(end);

                String mediaHdUrl = String.Empty;
                // The first "file:" value is labelled Normal and the next one High, so the order
                // of entries in the config decides the labels.
                WebParser.getHtmlElement(configUrl, "file: \"", "\"", ref mediaHdUrl);

                if (!String.IsNullOrEmpty(mediaHdUrl))
                {
                    QualityInfo qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.MP4;
                    qInfo.QualityType = "High";
                    qInfo.MediaUrl = mediaHdUrl;

                    mInfo.QualityInfos.Add(qInfo);
                }
            }
            else
            {
                // Switches the shared global download settings to one chunk and the simple method.
                // These statics stay set for later downloads because nothing here restores them,
                // and the other branch leaves them untouched.
                Constants.MAX_CHUNK_COUNT = 1;
                Constants.DOWNLOAD_METHOD_TYPE = DownloadMethodType.Simple;

                // Reuses source for the XML body, so the page HTML is no longer available after
                // this call.
                if (!DownloadProcessor.requestSource(configUrl,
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

                if (!String.IsNullOrEmpty(title))
                {
                    // Strips CDATA markers, so "<![CDATA[Ep 1]]>" is stored as "Ep 1".
                    mInfo.Title = title.Replace("<![CDATA[", "").Replace("]]>", "");
                }

                String thumbUrl = String.Empty;
                WebParser.getHtmlElement(source, "<image>", "</image>", ref thumbUrl);

                if (!String.IsNullOrEmpty(thumbUrl))
                {
                    mInfo.ThumbUrl = thumbUrl;
                }

                String durationStr = String.Empty;
                WebParser.getHtmlElement(source, "<duration>", "</duration>", ref durationStr);

                if (!String.IsNullOrEmpty(durationStr))
                {
                    // Keeps only the whole-second part: "1425.37" splits into "1425" and parses as
                    // 1425. Any non-numeric remainder makes Int32.Parse throw FormatException out
                    // of parse.
                    mInfo.Duration = Int32.Parse(durationStr.Contains(".") ? durationStr.Split('.')[0] : durationStr);
                }

                String mediaUrl = String.Empty;
                WebParser.getHtmlElement(source, "<file>", "</file>", ref mediaUrl);

                if (!String.IsNullOrEmpty(mediaUrl))
                {
                    QualityInfo qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.MP4;
                    qInfo.QualityType = "Normal";
                    qInfo.MediaUrl = mediaUrl;

                    mInfo.QualityInfos.Add(qInfo);
                }

                String mediaHdUrl = String.Empty;
                // The filehd tag, when present, becomes the High entry. The file tag above becomes
                // Normal.
                WebParser.getHtmlElement(source, "<filehd>", "</filehd>", ref mediaHdUrl);

                if (!String.IsNullOrEmpty(mediaHdUrl))
                {
                    QualityInfo qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.MP4;
                    qInfo.QualityType = "High";
                    qInfo.MediaUrl = mediaHdUrl;

                    mInfo.QualityInfos.Add(qInfo);
                }
            }

            // Sizes each entry using mInfo's current cookies. The first entry with an empty
            // MediaUrl is removed and the loop ends at once, so it never continues enumerating a
            // modified collection. Entries after that one get no size.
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
                    // FileSize is set only when getMediaSize reports success; otherwise it keeps
                    // its previous value.
                    item.FileSize = size;
                }
            }
        }

    }
}
