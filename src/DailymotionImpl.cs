/*
 * Finds a video id in the page address and reads title, thumbnail and duration from the meta tags
 * of the video page. It then fetches a player page and extracts one MP4 address from its escaped
 * flash variables. The id comes from either a "/video/" path or a "video=" query parameter.
 * ParsingException is thrown when no id is found, when either request fails, or when the player
 * page has no media address. Both requests share one cookie container that is copied back into
 * mInfo, and the final loop probes the media size with it.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class DailymotionImpl : IVideoHoster
    {
        public void parse(ref MediaInfo mInfo)
        {
            String source = String.Empty;
            CookieContainer _cookies = mInfo.Cookie.Cookies;

            String video = String.Empty;

            QualityInfo qInfo = null;

            //http://www.dailymotion.com/video/x10m4cc_drumsatori-mal_music
            if (mInfo.PageUrl.Contains("/video/"))
            {
                // With no end marker the id is whatever getHtmlElement returns after "/video/". It
                // is reused verbatim in both request addresses built below.
                WebParser.getHtmlElement(mInfo.PageUrl, "/video/", null, ref video);
            }
            //http://www.dailymotion.com/cn/widget/jukebox?width=980&height=600&autoplay=1&mute=0&list%5B%5D=%2Fplaylist%2Fx6s9-MusicforMySoul%2F1&video=x10kvlw
            else if (mInfo.PageUrl.Contains("video="))
            {
                // Checked only when the path has no "/video/", so an address containing both forms
                // uses the path form.
                WebParser.getHtmlElement(mInfo.PageUrl, "video=", null, ref video);
            }

            if (String.IsNullOrEmpty(video))
            {
                throw new ParsingException();
            }

            String url = "http://www.dailymotion.com/video/" + video;
            if (!DownloadProcessor.requestSource(url,
                                            mInfo.Proxy.ProxyUrl,
                                            mInfo.Proxy.ProxyLogin,
                                            mInfo.Proxy.ProxyPassword,
                                            null, ref _cookies,
                                            ref source))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            String title = String.Empty;
            WebParser.getHtmlElement(source, "og:title\" content=\"", "\"", ref title);
            // Plus signs become spaces, so a title captured as "drum+session" is stored as "drum
            // session".
            title = title.Replace("+", " ");
            mInfo.Title = title;

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "thumbnailUrl\" href=\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            String duration = String.Empty;
            WebParser.getHtmlElement(source, "video:duration\" content=\"", "\"", ref duration);
            // Duration is assigned without an emptiness check, so whatever totalSeconds returns
            // for a missing tag ends up in mInfo.
            mInfo.Duration = (int)WebParser.totalSeconds(duration);

            //http://www.dailymotion.com/pageitem/video/playerV4?request=/video/x10m4cc
            url = "http://www.dailymotion.com/pageitem/video/playerV4?request=/video/" + video;
            if (!DownloadProcessor.requestSource(url,
                                            mInfo.Proxy.ProxyUrl,
                                            mInfo.Proxy.ProxyLogin,
                                            mInfo.Proxy.ProxyPassword,
                                            null, ref _cookies,
                                            ref source))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            // Narrows source in place to the text from "flashvars" up to the end of the object
            // tag, then URL-decodes it so the quoted "video_url" key can be matched. The captured
            // value itself is decoded once more below.
            WebParser.getHtmlElement(source, "flashvars", "\"/></object>", ref source);
            source = Uri.UnescapeDataString(source);

            String mediaUrl = String.Empty;
            WebParser.getHtmlElement(source, "\"video_url\":\"", "\"", ref mediaUrl);

            // Unlike the metadata fields, which are stored even when empty, a missing video_url is
            // fatal.
            if (!String.IsNullOrEmpty(mediaUrl))
            {
                mediaUrl = Uri.UnescapeDataString(mediaUrl);
                qInfo = new QualityInfo();
                qInfo.ContainetType = ContainerType.MP4;
                qInfo.QualityType = "Normal";
                qInfo.MediaUrl = mediaUrl;
                mInfo.QualityInfos.Add(qInfo);
            }
            else
            {
                throw new ParsingException();
            }

            // The single entry is sized with the shared cookies. An empty MediaUrl, which the
            // check above already rules out for this entry, would be removed and end the loop.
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
