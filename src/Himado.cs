/*
 * Fetches a Himado page, reads its title, thumbnail and movie URL, and fills the shared MediaInfo
 * with one stream entry and its file size. When the decoded movie URL points to YouTube or FC2, it
 * instead builds a fresh MediaInfo for that address and hands it to the matching parser. Any
 * failure to fetch the page or find the movie URL throws ParsingException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CommonLib;
using WebProcessor;
using Aes;

namespace ParserLib.VideoHosts
{
    class Himado : IVideoHoster
    {
        public void parse(ref MediaInfo mInfo)
        {
            // These are assignments to static settings on Constants, so they stay in effect for
            // whatever runs after this parser.
            Constants.MAX_CHUNK_COUNT = 1;
            Constants.DOWNLOAD_METHOD_TYPE = DownloadMethodType.AUTO;

            // リクエスト
            string originalHtml = string.Empty;
            // The container is passed by ref, and the one that comes back is stored in mInfo so
            // that later requests, such as the size lookup, send the same cookies.
            CookieContainer    cookies      = mInfo.Cookie.Cookies;

            if (!DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                mInfo.Proxy.ProxyPassword, null, ref cookies, ref originalHtml))
            {
                throw new ParsingException();
            }
            mInfo.Cookie.Cookies = cookies;

            // タイトル取得
            string title = string.Empty;
            WebParser.getHtmlElement(originalHtml, "\"og:title\" content=\"", "\"", ref title);
            // The title is overwritten only when a value was found, so any title already in mInfo
            // survives a page without og:title.
            if (!string.IsNullOrEmpty(title))
            {
                mInfo.Title = title;
            }

            // サムネイルURL取得
            string thumbUrl = string.Empty;
            WebParser.getHtmlElement(originalHtml, "\"og:image\" content=\"", "\"", ref thumbUrl);
            if (!string.IsNullOrEmpty(thumbUrl))
            {
                mInfo.ThumbUrl = thumbUrl;
            }

            // MediaURL取得
            string mediaUrl = string.Empty;
            WebParser.getHtmlElement(originalHtml, "var movie_url = '", "'", ref mediaUrl);
            if (string.IsNullOrEmpty(mediaUrl))
            {
                // Without a movie URL there is nothing to download, so the page counts as
                // unparseable.
                throw new ParsingException();
            }
            // Percent-decoding comes before the host check, so an escaped address such as
            // "https%3A%2F%2Fwww.youtube.com" still matches "youtube".
            mediaUrl = Uri.UnescapeDataString(mediaUrl);

            // youtubeやFC2へリダイレクトするか
            if (mediaUrl.Contains("youtube") || mediaUrl.Contains("fc2"))
            {
                // This RedirectUrl is set on the incoming object, which is replaced below, so it
                // does not survive into the new MediaInfo.
                mInfo.RedirectUrl = mediaUrl;
                IVideoHoster parser = null;
                string url = string.Empty;
                // Credentials and proxy settings are copied to locals first because mInfo is about
                // to be replaced with a new object.
                string name = mInfo.Login.Login;
                string password = mInfo.Login.Password;
                string proxyUrl = mInfo.Proxy.ProxyUrl;
                string proxyLogin = mInfo.Proxy.ProxyLogin;
                string proxyPassword = mInfo.Proxy.ProxyPassword;

                if (mediaUrl.Contains("youtube"))
                {
                    url = mInfo.RedirectUrl;
                    // Because mInfo is a ref parameter, the caller receives this new object;
                    // title, thumbnail and cookies gathered above are dropped.
                    mInfo = new MediaInfo();
                    mInfo.Login.Login = name;
                    mInfo.Login.Password = password;
                    mInfo.Proxy.ProxyUrl = proxyUrl;
                    mInfo.Proxy.ProxyLogin = proxyLogin;
                    mInfo.Proxy.ProxyPassword = proxyPassword;
                    mInfo.PageUrl = url;
                    mInfo.QualityInfos = new List<QualityInfo>();
                    mInfo.Cookie = new CookieInfo();
                    mInfo.Cookie.Cookies = new CookieContainer();
                    parser = new YouTubeImpl();
                    // The delegated parser fills the new MediaInfo, and returning here skips the
                    // stream entry below.
                    parser.parse(ref mInfo);
                    return;
                }
                else if (mediaUrl.Contains("fc2"))
                {
                    url = mInfo.RedirectUrl;
                    mInfo = new MediaInfo();
                    mInfo.Login.Login = name;
                    mInfo.Login.Password = password;
                    mInfo.Proxy.ProxyUrl = proxyUrl;
                    mInfo.Proxy.ProxyLogin = proxyLogin;
                    mInfo.Proxy.ProxyPassword = proxyPassword;
                    mInfo.PageUrl = url;
                    mInfo.QualityInfos = new List<QualityInfo>();
                    mInfo.Cookie = new CookieInfo();
                    mInfo.Cookie.Cookies = new CookieContainer();
                    parser = new Fc2();
                    parser.parse(ref mInfo);
                    return;
                }
            }
            else
            {
                // For a direct link a single "Normal" stream entry is added to the existing
                // quality list.
                QualityInfo qInfo = new QualityInfo();
                qInfo.ContainetType = ContainerType.STREAM;
                qInfo.QualityType = "Normal";
                qInfo.MediaUrl = mediaUrl;
                mInfo.QualityInfos.Add(qInfo);

                // ファイルサイズ取得
                foreach (QualityInfo tmp in mInfo.QualityInfos)
                {
                    // Removing an entry changes the list being enumerated, so the loop must stop
                    // at once or the next step throws InvalidOperationException.
                    if (string.IsNullOrEmpty(tmp.MediaUrl))
                    {
                        mInfo.QualityInfos.Remove(tmp);
                        break;
                    }
                    int size = 0;
                    // FileSize is set only when the size request succeeds; otherwise it keeps its
                    // current value.
                    if (DownloadProcessor.getMediaSize(tmp.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                        mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref size))
                    {
                        tmp.FileSize = size;
                    }
                }
            }
        }
    }
}
