/*
 * Reads title, thumbnail and duration from a video page, then derives one FLV address from the
 * thumbnail address instead of from any player data. The media URL therefore depends entirely on
 * the thumbnail's path pattern. If no thumbnail is found, an empty address is added, and the final
 * loop removes it if it reaches that entry. Only the page request can throw ParsingException.
 */
using CommonLib;
using System;
using System.Net;
using System.Text.RegularExpressions;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class MyVideo : IVideoHoster
    {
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

            // http://www.myvideo.de/watch/9200713
            // <link rel='canonical' href='http://www.myvideo.de' />
            // <title>Flo Rida - Makin it Rain ft. Sean Paul</title>
            Match watchMatch = Regex.Match(mInfo.PageUrl, @"(watch.*)");
            if (watchMatch.Success)
            {
                // The needle is the matched "watch..." tail of the page address followed by the
                // closing markup of an anchor, so the title is the text of a link to this same
                // watch path. For ".../watch/9200713" the search text is "watch/9200713'
                // title=''>".
                String needle = watchMatch.Groups[1] + "' title=''>";
                WebParser.getHtmlElement(source, needle, "</a>", ref title);
                if (String.IsNullOrEmpty(title))
                {
                    // Falls back to the document title when no such link text is found.
                    WebParser.getHtmlElement(source, "<title>", "</title>", ref title);
                }
            }
            else
            {
                WebParser.getHtmlElement(source, "<title>", "</title>", ref title);
            }

            if (!String.IsNullOrEmpty(title))
            {
                mInfo.Title = title;
            }

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "<link rel='image_src' href='", "' >", ref thumbUrl);
            // Removes any trailing spaces left in the captured address before it is stored and
            // reused as the source of the media address.
            thumbUrl = thumbUrl.TrimEnd(' ');
            if (!String.IsNullOrEmpty(thumbUrl))
            {
                mInfo.ThumbUrl = thumbUrl;
            }

            // <b>L&auml;nge</b>:<span content="PT2M11S"><span itemprop="duration">2:11</span></span><br>
            String duration = String.Empty;
            // Reads the duration span that follows the label, up to the next tag.
            WebParser.getHtmlElement(source, "<span itemprop=\"duration\">", "</", ref duration);
            if (!string.IsNullOrEmpty(duration))
            {
                // Duration is set only when the span was found; totalSeconds converts the
                // displayed time text.
                mInfo.Duration = (int)WebParser.totalSeconds(duration);
            }

            // http://is4.myvideo.de/de/thumbs/12_005_968_83/vid/3286456_l.jpg -> http://is4.myvideo.de/de/movie/vid/3286456.flv
            String mediaUrl = thumbUrl.Replace("/thumbs", "");
            // Replaces "_" plus the size suffix (letters or digits) plus ".jpg".
            Regex reg = new Regex(@"_[a-zA-Z0-9]+\.jpg");
            // Together with the "/thumbs" removal above, this rewrites the thumbnail address. For
            // a thumbnail ending "/thumbs/x/vid/3286456_l.jpg" the regex matches only "_l.jpg",
            // because earlier underscore groups are followed by "_" or "/" rather than ".jpg". The
            // result ends "/x/vid/3286456.flv".
            mediaUrl = reg.Replace(mediaUrl, ".flv");

            // Only one quality is produced, always FLV and labelled Normal.
            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;

            mInfo.QualityInfos.Add(qInfo);

            // Sizes each entry with mInfo's cookies. An empty derived address is removed and ends
            // the loop.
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
