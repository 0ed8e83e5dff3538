/*
 * Logs in with the credentials in mInfo. Only if the login yields a session cookie does it ask the
 * site's API for the stream address of the video named in the page address, then scrape title,
 * thumbnail and duration from an info page linked in that reply. Login posts the form itself and
 * merges the response cookies into mInfo's container, which parse then passes to every later
 * request and to the size probe. Before anything else, parse sets the shared download settings to
 * chunked mode with a chunk count of 30. Without a session cookie, or when any request or required
 * field fails, ParsingException is thrown.
 */
using CommonLib;
using System;
using System.IO;
using System.Net;
using System.Text;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class NicovideoImpl : IVideoHoster
    {
        /// <summary>
        /// Target of the login POST; the credentials travel in the request body, not in this
        /// address.
        /// </summary>
        private const String LOGIN_URL = "https://secure.nicovideo.jp/secure/login?site=niconico";        

        /// <summary>
        /// Авторизация на сайте.
        /// </summary>
        /// <param name="mInfo">Информация о видео</param>
        /// <returns>true, если авторизация прошла удачно, иначе false</returns>
        public Boolean Login(ref MediaInfo mInfo)
        {
            Boolean isSessionKeyExist = false;
            // Null credentials become empty strings, and both are percent-escaped, so a password
            // "a&b" is sent as "a%26b" and cannot split the form fields.
            String query = String.Format("next_url=&mail={0}&password={1}&login.x=0&login.y=0", Uri.EscapeDataString(mInfo.Login.Login ?? String.Empty), Uri.EscapeDataString(mInfo.Login.Password ?? String.Empty));

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(LOGIN_URL);
            // A CookieContainer must be set for webResponse.Cookies to be filled. A fresh one
            // keeps this login's cookies separate until they are merged into mInfo below.
            webRequest.CookieContainer = new CookieContainer();
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.Method = "POST";
            webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/27.0.1453.116 Safari/537.36";
            webRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            webRequest.KeepAlive = true;
            // Redirects are not followed, so the cookies examined are the ones set on the login
            // response itself.
            webRequest.AllowAutoRedirect = false;
            
            // ASCII is enough because the escaped query contains only ASCII characters.
            // ContentLength must equal the number of bytes written to the stream below.
            byte[] buffer = Encoding.ASCII.GetBytes(query);
            webRequest.ContentLength = buffer.Length;

            using (Stream stream = webRequest.GetRequestStream())
            {
                stream.Write(buffer, 0, buffer.Length);
            }

            // GetResponse throws WebException on an error status, and nothing in Login catches it,
            // so it propagates out through parse.
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                // The body is read and discarded; only the response cookies are used.
                reader.ReadToEnd();
            }

            CookieCollection cookies = webResponse.Cookies;
            CookieCollection goodCookies = new CookieCollection();

            // Goes over every response cookie. Any cookie named user_session marks the login as
            // successful, and every cookie except repair_history is kept. Iterating backwards only
            // affects the order in which cookies are added.
            for (Int32 i = cookies.Count - 1; i >= 0; i--)
            {
                if (cookies[i].Name == "user_session")
                {
                    isSessionKeyExist = true;
                }

                if (cookies[i].Name != "repair_history")
                {
                    goodCookies.Add(cookies[i]);
                }
            }

            // Adds to mInfo's existing container instead of replacing it, so cookies already
            // present stay.
            mInfo.Cookie.Cookies.Add(goodCookies);

            webResponse.Close();

            return isSessionKeyExist;
        }

        public void parse(ref MediaInfo mInfo)
        {
            Constants.MAX_CHUNK_COUNT = 30;
            Constants.DOWNLOAD_METHOD_TYPE = DownloadMethodType.Chunked;
            CookieContainer _cookies = mInfo.Cookie.Cookies;

            String source = String.Empty;
            String videoId = String.Empty;
            // Login runs first so the cookies it adds to mInfo's container, the same object
            // _cookies refers to, go out with the page request. The page is fetched even when
            // login failed, and the failure is only acted on afterwards.
            Boolean isLoggedIn = Login(ref mInfo);

            if (!DownloadProcessor.requestSource(mInfo.PageUrl,
                                            mInfo.Proxy.ProxyUrl,
                                            mInfo.Proxy.ProxyLogin,
                                            mInfo.Proxy.ProxyPassword,
                                            null, ref _cookies,
                                            ref source))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            if (mInfo.PageUrl.Contains("watch/"))
            {
                // Everything after "watch/" becomes the id, so ".../watch/sm123" gives "sm123" and
                // any trailing query stays attached. Without "watch/", videoId stays empty and the
                // API address below has no id.
                videoId = mInfo.PageUrl.Substring(mInfo.PageUrl.IndexOf("watch/") + "watch/".Length);
            }

            if (isLoggedIn)
            {
                String videoVarsUrl = String.Format("http://www.nicovideo.jp/api/getflv/{0}?as3=1", videoId);

                if (!DownloadProcessor.requestSource(videoVarsUrl,
                                            mInfo.Proxy.ProxyUrl,
                                            mInfo.Proxy.ProxyLogin,
                                            mInfo.Proxy.ProxyPassword,
                                            null, ref _cookies,
                                            ref source))
                {
                    throw new ParsingException();
                }

                mInfo.Cookie.Cookies = _cookies;

                // Decoding the reply once lets the "&url=" and "&link=" searches match. Each value
                // ends at the next "&".
                source = Uri.UnescapeDataString(source);

                String infoUrl = String.Empty;
                String mediaUrl = String.Empty;

                // Both the stream address and the info-page link are required. A false return or
                // an empty value throws.
                if (!WebParser.getHtmlElement(source, "&url=", "&", ref mediaUrl) 
                    || String.IsNullOrEmpty(mediaUrl))
                {
                    throw new ParsingException();
                }

                if (!WebParser.getHtmlElement(source, "&link=", "&", ref infoUrl)
                    || String.IsNullOrEmpty(infoUrl))
                {
                    throw new ParsingException();
                }

                // The info page replaces the API reply in source; mediaUrl already holds the
                // stream address.
                if (!DownloadProcessor.requestSource(infoUrl,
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
                String thumbUrl = String.Empty;
                String timeStr = string.Empty;

                // Duration comes from the first bold text in that paragraph and is set only when
                // found.
                WebParser.getHtmlElement(source, "<p class=\"TXT12\"><strong>", "<", ref timeStr);

                if (!string.IsNullOrEmpty(timeStr))
                {
                    mInfo.Duration = (int)WebParser.totalSeconds(timeStr);
                }

                WebParser.getHtmlElement(source, "<h2 class=\"video_title\">", "<", ref title);

                if (!String.IsNullOrEmpty(title))
                {
                    mInfo.Title = title;
                }

                WebParser.getHtmlElement(source, "target=\"_blank\"><img src=\"", "\"", ref thumbUrl);

                if (!String.IsNullOrEmpty(thumbUrl))
                {
                    mInfo.ThumbUrl = thumbUrl;
                }

                // Only one entry is produced, labelled Normal MP4, pointing at the address taken
                // from the API reply.
                QualityInfo qInfo = new QualityInfo();
                qInfo.ContainetType = ContainerType.MP4;
                qInfo.QualityType = "Normal";
                qInfo.MediaUrl = mediaUrl;

                mInfo.QualityInfos.Add(qInfo);

                // Sizes each entry with the logged-in cookies; an empty MediaUrl is removed and
                // ends the loop.
                foreach (QualityInfo item in mInfo.QualityInfos)
                {
                    if (String.IsNullOrEmpty(item.MediaUrl))
                    {
                        mInfo.QualityInfos.Remove(item);
                        break;
                    }

                    Int32 size = 0;
                    if (DownloadProcessor.getMediaSize(item.MediaUrl,
                                                    mInfo.Proxy.ProxyUrl,
                                                    mInfo.Proxy.ProxyLogin,
                                                    mInfo.Proxy.ProxyPassword,
                                                    mInfo.Cookie.Cookies,
                                                    ref size))
                    {
                        item.FileSize = size;
                    }
                }
            }
            else
            {
                // Reached when no user_session cookie came back; the page fetched above goes
                // unused.
                throw new ParsingException();
            }
        }
    }
}
