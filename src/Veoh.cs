/*
 * Resolves a page on one site in two steps. It reads the video id from the address, then fetches
 * an XML details record for that id through Misc.ParseXml. If the record has no aowPermalink, the
 * video is hosted directly: title, thumbnail, duration and up to two mp4 qualities come from the
 * XML. Otherwise the permalink goes into RedirectUrl. When that permalink contains "youtube", the
 * caller's MediaInfo is replaced by a new one and parsed with YouTubeImpl. The shared download
 * settings are set first, so they stay set even if parsing later fails or redirects.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using CommonLib;
using WebProcessor;

#endregion

namespace ParserLib.VideoHosts
{
    internal class Veoh : IVideoHoster
    {
        #region Public Methods and Operators

        public void parse(ref MediaInfo mInfo)
        {
            // These are set before any request, so a redirected parse can change them again.
            Constants.MAX_CHUNK_COUNT = 30;
            Constants.DOWNLOAD_METHOD_TYPE = DownloadMethodType.GOOGLE_VIDEO_DOWNLOAD;

            // Unescaping first lets the id searches below see a literal "watch=" or "watch/" in an
            // encoded address.
            mInfo.PageUrl = Uri.UnescapeDataString(mInfo.PageUrl);
            string pId = null;
            if (
                !WebParser.getHtmlElement(mInfo.PageUrl, "watch=", null, ref pId) &&
                !WebParser.getHtmlElement(mInfo.PageUrl, @"watch/", null, ref pId))
            {
                // This is the fallback when neither marker is found. It looks for a "v" followed
                // by a digit and then letters or digits, such as "v1abc". If nothing matches,
                // Groups[1] gives an empty string and the REST URL holds an empty id.
                Match match = Regex.Match(mInfo.PageUrl, @"(v\d[a-zA-Z0-9]+)");
                pId = match.Groups[1].ToString();
            }

            string data = string.Empty;
            CookieContainer tmpCookies = mInfo.Cookie.Cookies;
            if (
                !DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword, null, ref tmpCookies, ref data))
                throw new ParsingException();
            mInfo.Cookie.Cookies = tmpCookies;

            // The details record is fetched with the cookies collected from the page request
            // above.
            string dataUrl = string.Format(@"http://www.veoh.com/rest/video/{0}/details", pId);

            var xmlElements = new List<string>
            {
                "aowPermalink",
                "fullPreviewHashPath",
                "fullPreviewHashLowPath",
                "title",
                "length",
                "fullHighResImagePath"
            };

            var xmlResponse = new Hashtable();
            if (!Misc.ParseXml(dataUrl, "video", xmlElements, ref xmlResponse, ref tmpCookies))
                throw new ParsingException();
            mInfo.Cookie.Cookies = tmpCookies;

            // The cast gives null when the key is missing, and IsNullOrEmpty treats that the same
            // as an empty value. Either way the branch for a directly hosted video is taken.
            if (string.IsNullOrEmpty((string) xmlResponse["aowPermalink"]))
            {
                mInfo.Title = Convert.ToString(xmlResponse["title"]);
                mInfo.ThumbUrl = Convert.ToString(xmlResponse["fullHighResImagePath"]);

                string duration = Convert.ToString(xmlResponse["length"]);
                // parseSec rewrites duration in place. Convert.ToInt32 then throws if the
                // rewritten text is not an integer, which ends the parse.
                WebParser.parseSec(ref duration);
                mInfo.Duration = Convert.ToInt32(duration);

                if (!string.IsNullOrEmpty(Convert.ToString(xmlResponse["fullPreviewHashPath"])))
                {
                    var qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.mp4;
                    qInfo.QualityType = "High";
                    qInfo.MediaUrl = Convert.ToString(xmlResponse["fullPreviewHashPath"]);
                    mInfo.QualityInfos.Add(qInfo);
                }

                // The low path is added only when it differs from the high path. This keeps one
                // file from being listed twice under two quality names.
                if (!string.IsNullOrEmpty(Convert.ToString(xmlResponse["fullPreviewHashLowPath"])) &&
                    !Convert.ToString(xmlResponse["fullPreviewHashLowPath"])
                        .Equals(Convert.ToString(xmlResponse["fullPreviewHashPath"])))
                {
                    var qInfo = new QualityInfo();
                    qInfo.ContainetType = ContainerType.mp4;
                    qInfo.QualityType = "Normal";
                    qInfo.MediaUrl = Convert.ToString(xmlResponse["fullPreviewHashLowPath"]);
                    mInfo.QualityInfos.Add(qInfo);
                }

                // This removes only the first entry with an empty URL and then stops, so later
                // entries get no size probe.
                for (int i = 0; i < mInfo.QualityInfos.Count; i++)
                {
                    if (string.IsNullOrEmpty(mInfo.QualityInfos[i].MediaUrl))
                    {
                        mInfo.QualityInfos.RemoveAt(i);
                        break;
                    }

                    int fileSize = 0;
                    if (
                        DownloadProcessor.getMediaSize(mInfo.QualityInfos[i].MediaUrl, mInfo.Proxy.ProxyUrl,
                            mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref fileSize))
                        mInfo.QualityInfos[i].FileSize = fileSize;
                }
            }
            else
            {
                string aowPermalink = Convert.ToString(xmlResponse["aowPermalink"]);
                if (!string.IsNullOrEmpty(aowPermalink))
                {
                    // RedirectUrl is set for any non-empty permalink. Only "youtube" targets are
                    // parsed further. For any other target, the method returns with RedirectUrl
                    // set and no quality entries added.
                    mInfo.RedirectUrl = aowPermalink;
                    IVideoHoster hoster = null;

                    string pathAsLoaded = string.Empty;
                    string login = mInfo.Login.Login;
                    string password = mInfo.Login.Password;
                    string proxyUrl = mInfo.Proxy.ProxyUrl;
                    string proxyLogin = mInfo.Proxy.ProxyLogin;
                    string proxyPassword = mInfo.Proxy.ProxyPassword;

                    if (mInfo.RedirectUrl.Contains("youtube"))
                    {
                        pathAsLoaded = mInfo.RedirectUrl;
                        // Assigning a new object to the ref parameter replaces the caller's
                        // MediaInfo. Login and proxy values are copied in first. Cookies and the
                        // quality list start empty, so nothing from this site's requests is
                        // carried over.
                        mInfo = new MediaInfo();
                        mInfo.Login.Login = login;
                        mInfo.Login.Password = password;
                        mInfo.Proxy.ProxyUrl = proxyUrl;
                        mInfo.Proxy.ProxyLogin = proxyLogin;
                        mInfo.Proxy.ProxyPassword = proxyPassword;
                        mInfo.PageUrl = pathAsLoaded;
                        mInfo.QualityInfos = new List<QualityInfo>();
                        mInfo.Cookie = new CookieInfo();
                        mInfo.Cookie.Cookies = new CookieContainer();
                        hoster = new YouTubeImpl();
                        hoster.parse(ref mInfo);
                        return;
                    }
                }
                else
                {
                    throw new ParsingException();
                }
            }
        }

        #endregion
    }
}
