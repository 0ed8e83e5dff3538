/*
 * Turns a video page address into a list of downloadable streams, and fills the MediaInfo passed
 * by reference with the title, duration, thumbnail and those streams. parse drives the whole path.
 * It logs in first if credentials are given, then pulls the video key out of the address and
 * downloads the watch page, which it rejects if it asks for a login or an age check. Metadata
 * comes from the info endpoint, falling back to a page check plus the gdata feed. Stream URLs come
 * from an external resolver, each is labelled by its resolution, and each has its size probed.
 * Every HTTP step reads and extends the one CookieContainer held on mInfo.Cookie, so cookies from
 * the login are sent with the page and info requests that follow. Failures surface as
 * ParsingException, LoginException, NeedLoginException, RegionException or a bare Exception.
 */
using CommonLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    /// <summary>
    /// Keeps no per-video state on the instance: everything a call learns is written into the
    /// MediaInfo argument. One instance can therefore serve several videos in turn.
    /// </summary>
    class YouTubeImpl : IVideoHoster
    {
        private Hashtable qualityTable;

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="YouTubeImpl"/> class.
        /// </summary>
        public YouTubeImpl()
        {
            this.qualityTable = Hashtable.Synchronized(new Hashtable());
            qualityTable.Add("flv_NQ", "&itag=5");
            qualityTable.Add("mp4_HQ", "&itag=18");
            qualityTable.Add("flv_HQ", "&itag=34");
            qualityTable.Add("flv_MQ", "&itag=35");
            qualityTable.Add("mp4_HD", "&itag=22");
            qualityTable.Add("mp4_HD2", "&itag=37");
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Parse media url.
        /// </summary>
        /// <param name="mInfo">media info</param>
        public void parse(ref MediaInfo mInfo)
        {
            // These are static settings reached through the CommonLib.Constants type, so the
            // values set here outlive this call and apply to anything else in the process that
            // reads them.
            CommonLib.Constants.MAX_CHUNK_COUNT = 30;
            CommonLib.Constants.DOWNLOAD_METHOD_TYPE = CommonLib.DownloadMethodType.M3U8;


            // Login runs only when both the user name and the password are non-empty. Otherwise
            // the page is fetched anonymously, with whatever cookies mInfo already carries.
            if (!string.IsNullOrEmpty(mInfo.Login.Login) && !string.IsNullOrEmpty(mInfo.Login.Password))
            {
                // A LoginException comes out as a fresh LoginException, and any other login
                // failure (network error, missing form) as a bare Exception. The caller can tell
                // bad credentials from other errors, but the inner message is lost.
                try
                {
                    this.login(ref mInfo);
                }
                catch (LoginException)
                {
                    throw new LoginException();
                }
                catch
                {
                    throw new Exception();
                }
            }

            // Unescaping first lets the key patterns match an address given in percent-encoded
            // form. For example "watch%3Fv%3DabcD" becomes "watch?v=abcD" before parseVideoKey
            // sees it.
            mInfo.PageUrl = Uri.UnescapeDataString(mInfo.PageUrl);
            string videoKey = null;
            try
            {
                // parseVideoKey returns null when none of its patterns match. So a thrown
                // exception and a null or empty key both end in ParsingException.
                videoKey = this.parseVideoKey(mInfo.PageUrl);
            }
            catch
            {
                throw new ParsingException();
            }

            if (string.IsNullOrEmpty(videoKey))
            {
                throw new ParsingException();
            }

            // The address is rewritten to the plain watch form, and both the page request and the
            // resolver below use it. An embed address ending in /embed/0aLxiSxtZi4?fs=1 thus
            // becomes a watch address with v=0aLxiSxtZi4.
            mInfo.PageUrl = "http://www.youtube.com/watch?v=" + videoKey;

            string mediaHtmlDocument = null;
            CookieContainer cookie = mInfo.Cookie.Cookies;
            // requestSource takes the cookie container by ref and may fill or replace it. The
            // local is handed in and then written back to mInfo, so later requests send whatever
            // this page set.
            bool isOk = DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref cookie, ref mediaHtmlDocument);

            if (!isOk)
            {
                throw new ParsingException();
            }

            //вот тут он ставит куки!!!!!!!!!!!!!!!!!!!!!!!!!
            mInfo.Cookie.Cookies = cookie;

            try
            {
                // isMediaPage throws NeedLoginException when the page shows an age or login gate.
                // The handlers rethrow that type and LoginException as new instances of the same
                // type, and turn anything else into a bare Exception.
                this.isMediaPage(mediaHtmlDocument);
            }
            catch (LoginException)
            {
                throw new LoginException();
            }
            catch (NeedLoginException)
            {
                throw new NeedLoginException();
            }
            catch
            {
                throw new Exception();
            }

            // The info-endpoint path is tried first. Any exception from it, including a network
            // failure or a bad number in the reply, switches to the html path, whose own
            // exceptions are not caught here. Both paths supply only title, duration and
            // thumbnail; stream URLs come from the resolver below.
            bool useHtml = false;
            try
            {
                this.rss(ref mInfo, mediaHtmlDocument, videoKey);
            }
            catch
            {
                useHtml = true;
            }

            if (useHtml)
            {
                this.html(ref mInfo, mediaHtmlDocument, videoKey);
            }

            // The resolver is given the rewritten watch address. Its entries are the only source
            // of QualityInfos added in this method.
            List<Lansator.YouTube.VideoInfo> video_infos = Lansator.YouTube.DownloadUrlResolver.GetDownloadUrls(mInfo.PageUrl, false).ToList();

            foreach (var info in video_infos)
            {
                // An entry flagged RequiresDecryption has its DownloadUrl rewritten in place by
                // DecryptDownloadUrl, which must happen before DownloadUrl is read below.
                if (info.RequiresDecryption)
                {
                    Lansator.YouTube.DownloadUrlResolver.DecryptDownloadUrl(info);
                }

                // Entries with an empty AudioExtension are skipped entirely.
                if (!string.IsNullOrEmpty(info.AudioExtension))
                {
                    QualityInfo qInfo = new QualityInfo();
                    switch (info.VideoType)
                    {
                        case Lansator.YouTube.VideoType.Mp4:
                            qInfo.ContainetType = CommonLib.ContainerType.mp4;
                            break;
                        case Lansator.YouTube.VideoType.WebM:
                            qInfo.ContainetType = CommonLib.ContainerType.webm;
                            break;
                        case Lansator.YouTube.VideoType.Flash:
                            qInfo.ContainetType = CommonLib.ContainerType.flv;
                            break;
                        default:
                            // The continue inside the switch moves on to the next resolver entry,
                            // so any video type other than Mp4, WebM or Flash is dropped.
                            continue;
                    }

                    // The label comes from the exact resolution, and "not def" means the entry is
                    // dropped. For example 720 gives "High" and is kept, while 1440 gives "not
                    // def" and is skipped.
                    qInfo.QualityType = this.QualityFromResolution(info.Resolution);
                    if (!qInfo.QualityType.Equals("not def"))
                    {
                        qInfo.MediaUrl = info.DownloadUrl;

                        // No de-duplication is done. Two entries with the same resolution and
                        // container, such as two 360 Mp4 streams, both end up in the list.
                        mInfo.QualityInfos.Add(qInfo);
                    }
                }
            }

            // A copy is walked, so an empty entry is removed and the loop goes on to the rest.
            foreach (QualityInfo qInfo in mInfo.QualityInfos.ToArray())
            {
                // Every entry in QualityInfos is checked here, including any that were in the list
                // before this call, not only the ones added above.
                if (string.IsNullOrEmpty(qInfo.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(qInfo);
                    continue;
                }

                int length = 0;

                // getMediaSize reports success through its return value. On failure FileSize keeps
                // whatever it held and the entry still stays in the list.
                if (DownloadProcessor.getMediaSize(qInfo.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref length))
                {
                    qInfo.FileSize = length;
                }
            }

            // An empty list is an error. This happens, for example, when every resolver entry
            // lacked audio, had an unknown type or had an unlisted resolution.
            if (mInfo.QualityInfos.Count <= 0)
            {
                throw new ParsingException();
            }
        }

        /// <summary>
        /// Gets the quality name from the resolution.
        /// </summary>
        /// <param name="res">resolution</param>
        /// <returns>quality</returns>
        private string QualityFromResolution(int res)
        {
            // Matches exact heights only, with no rounding. An in-between value such as 270 or
            // 1440 yields "not def", which parse treats as a reject.
            switch (res)
            {
                case 144:
                    return "Normal Mobile";
                case 180:
                    return "High Mobile";
                case 240:
                    return "Low";
                case 360:
                    return "Normal";
                case 480:
                    return "Good";
                case 720:
                    return "High";
                case 1080:
                    return "Best";
                default:
                    return "not def";
            }
        }

        /// <summary>
        /// Converts the quality ID.
        /// </summary>
        /// <param name="p">The qualityID.</param>
        /// <returns>quality type</returns>
        private string ConvertQualityID(int p)
        {
            string quality = string.Empty;

            switch (p)
            {
                case 5:
                    quality = "flv_MQ";
                    break;
                case 13:
                    quality = "3gp_NQ";
                    break;
                case 17:
                    quality = "3gp_HQ";
                    break;
                case 18:
                    quality = "mp4_HQ";
                    break;
                case 34:
                    quality = "mp4_HQ";
                    break;
                case 35:
                    quality = "not def";
                    break;
                case 36:
                    quality = "3gp_HQ";
                    break;
                case 22:
                    quality = "mp4_HD";
                    break;
                case 37:
                    quality = "mp4_HD2";
                    break;
                case 45:
                    quality = "mp4_HD";
                    break;
                case 82:
                    quality = "mp4_HQ";
                    break;
                case 83:
                    quality = "not def";
                    break;
                case 84:
                    quality = "mp4_HD";
                    break;
                default:
                    quality = "not def";
                    break;
            }

            return quality;
        }

        private string ConvertQualityIDtoStr(int p)
        {
            string quality = string.Empty;

            switch (p)
            {
                case 5:
                    quality = "Good";
                    break;
                case 13:
                    quality = "Normal Mobile";
                    break;
                case 17:
                    quality = "High Mobile";
                    break;
                case 18:
                    quality = "Low";
                    break;
                case 34:
                    quality = "Low";
                    break;
                case 35:
                    quality = "not def";
                    break;
                case 36:
                    quality = "High Mobile";
                    break;
                case 22:
                    quality = "High";
                    break;
                case 37:
                    quality = "Best";
                    break;
                case 45:
                    quality = "High";
                    break;
                case 82:
                    quality = "Low";
                    break;
                case 83:
                    quality = "not def";
                    break;
                case 84:
                    quality = "High";
                    break;
                default:
                    quality = "not def";
                    break;
            }

            return quality;
        }

        /// <summary>
        /// Try to get all urls.
        /// </summary>
        /// <param name="rssDoc">rss document</param>
        /// <param name="fileLinks">file links</param>
        /// <returns>true/false</returns>
        private bool getAllUrlsRSS(string rssDoc, ref Hashtable fileLinks)
        {
            if (string.IsNullOrEmpty(rssDoc))
            {
                return false;
            }

            fileLinks = Hashtable.Synchronized(new Hashtable());

            MatchCollection matches = Regex.Matches(rssDoc, @"itag=(\d+)&url=(.+?),", RegexOptions.Singleline);
            Dictionary<int, string> links = new Dictionary<int, string>();

            foreach (Match match in matches)
            {
                links.Add(Convert.ToInt32(match.Groups[1].ToString()), Uri.UnescapeDataString(match.Groups[2].ToString()));
            }

            foreach (KeyValuePair<int, string> link in links)
            {
                if (!fileLinks.ContainsKey(this.ConvertQualityID(link.Key)) && !this.ConvertQualityID(link.Key).Equals("not def"))
                {
                    fileLinks.Add(this.ConvertQualityID(link.Key), link.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// Try to get all urls.
        /// </summary>
        /// <param name="entryList">entry list</param>
        /// <param name="fileLinks">file links</param>
        /// <returns>true/false</returns>
        private bool getAllUrlsRSS2(List<YouTubeEntry> entryList, ref Hashtable fileLinks)
        {
            return true;
        }

        /// <summary>
        /// Parse links from rss.
        /// </summary>
        /// <param name="mInfo">media info</param>
        private void getLinks(ref MediaInfo mInfo, List<YouTubeEntry> entryList)
        {
            try
            {
                Hashtable fileLinks = null;

                if (!this.getAllUrlsRSS2(entryList, ref fileLinks) || fileLinks == null || fileLinks.Count <= 0)
                {
                    return;
                }

                foreach (string key in fileLinks.Keys)
                {
                    if (key.Equals("flv_NQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Original"));
                    }

                    if (key.Equals("mp4_HQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Low"));
                    }

                    if (key.Equals("flv_HQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Medium"));
                    }

                    if (key.Equals("flv_MQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Good"));
                    }

                    if (key.Equals("mp4_HD"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "High"));
                    }

                    if (key.Equals("mp4_HD2"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Best"));
                    }

                    if (key.Equals("3gp_HQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "High Mobile"));
                    }

                    if (key.Equals("3gp_NQ"))
                    {
                        mInfo.QualityInfos.Add(this.createQuality(key, (string)fileLinks[key], "Normal Mobile"));
                    }
                }
            }
            catch
            {
                throw new ParsingException();
            }
        }

        /// <summary>
        /// Creates the quality.
        /// </summary>
        /// <param name="qualityKey">quality key</param>
        /// <param name="link">link</param>
        /// <param name="quality">quality</param>
        /// <returns>quality info</returns>
        private QualityInfo createQuality(string qualityKey, string link, string quality)
        {
            QualityInfo mInfo = new QualityInfo();
            mInfo.MediaUrl = link;
            mInfo.QualityType = quality;
            switch (qualityKey.Substring(0, 3))
            {
                case "flv": mInfo.ContainetType = CommonLib.ContainerType.flv; break;
                case "mp4": mInfo.ContainetType = CommonLib.ContainerType.mp4; break;
                case "3gp": mInfo.ContainetType = CommonLib.ContainerType.webm; break;
                default:
                    break;
            }

            return mInfo;
        }

        /// <summary>
        /// Checks that the page does not require a login or an age verification.
        /// </summary>
        /// <param name="htmlDocument">html document</param>
        private void isMediaPage(string htmlDocument)
        {
            bool isExs = false;
            WebParser.isExpressionExist(htmlDocument, "verify-age-thumb", ref isExs);
            if (isExs)
            {
                throw new NeedLoginException();
            }

            WebParser.isExpressionExist(htmlDocument, "form id=\"gaia_loginform\"", ref isExs);
            if (isExs)
            {
                throw new NeedLoginException();
            }

            WebParser.isExpressionExist(htmlDocument, "To view this video or group, please verify you are 18 or older", ref isExs);
            if (isExs)
            {
                throw new NeedLoginException();
            }

            WebParser.isExpressionExist(htmlDocument, "verify-age-thumb", ref isExs);
            if (isExs)
            {
                throw new NeedLoginException();
            }
        }

        /// <summary>
        /// Parse video key.
        /// </summary>
        /// <param name="url">url</param>
        /// <returns>video key</returns>
        private string parseVideoKey(string url)
        {
            string videoKey = null;

            Match userMatch = Regex.Match(url, @"youtube.com/user.+?([a-zA-Z0-9_-]+)$");
            Match channelMatch = Regex.Match(url, @"youtube.com/.+?#p/u.+?([a-zA-Z0-9_-]+)$");
            Match watchMatch = Regex.Match(url, @"v=([a-zA-Z0-9_-]+)");//for example - http://www.youtube.com/watch?v=ZGt4ZXL_EAY
            // The embed form takes the id whether or not a '?' follows it.
            Match embedMatch = Regex.Match(url, @"embed/([a-zA-Z0-9_-]+)");//for example - http://www.youtube.com/embed/0aLxiSxtZi4?fs=1&amp;hl=pl_PL
            // The patterns are tried in a fixed order (user page, channel fragment, watch query,
            // embed path), and the first success wins even if a later one would also match. The
            // user and channel patterns are anchored at $, so they capture the trailing run of key
            // characters after the last other character. For example "...user/name#p/u/1/abc_DEF"
            // gives "abc_DEF". The watch pattern takes the first "v=" and stops at the first
            // character outside the key set, such as "&".
            if (userMatch.Success)
            {
                videoKey = userMatch.Groups[1].ToString();
            }
            else if (channelMatch.Success)
            {
                videoKey = channelMatch.Groups[1].ToString();
            }
            else if (watchMatch.Success)
            {
                videoKey = watchMatch.Groups[1].ToString();
            }
            else if (embedMatch.Success)
            {
                videoKey = embedMatch.Groups[1].ToString();
            }

            return videoKey;
        }

        /// <summary>
        /// Authorize user in the YouTube system
        /// </summary>
        /// <param name="userName">user name</param>
        /// <param name="password">password</param>
        /// <param name="mInfo">media info. Send valid cookie in this param.</param>
        /// <returns>true/false</returns>
        public bool loginToYouTube(string userName, string password, ref MediaInfo mInfo)
        {
            // Sends three or more requests in sequence: fetch the sign-in page, post the form it
            // contains, then follow the redirects in CheckCookieUrl. Every step adds its cookies
            // to mInfo.Cookie.Cookies. The result is true only if none of the steps inside the try
            // threw.
            bool isOk = true;

            string loginUrl = @"https://accounts.google.com/ServiceLogin?uilel=3&service=youtube&passive=true&continue=http%3A%2F%2Fwww.youtube.com%2Fsignin%3Faction_handle_signin%3Dtrue%26nomobiletemp%3D1%26hl%3Den_US%26next%3D%252F&hl=en_US&ltmpl=sso";
            string loginDoc = null;
// Create a new HttpWebRequest object.
            HttpWebRequest theRequest = (HttpWebRequest)HttpWebRequest.Create(loginUrl);

            // The container created here is handed by reference to every later request in the
            // login chain, so cookies from each hop accumulate in mInfo.
            if (mInfo.Cookie.Cookies == null)
            {
                mInfo.Cookie.Cookies = new CookieContainer();
            }

            theRequest.CookieContainer = mInfo.Cookie.Cookies;

            // This first GET sits outside the try. A network failure here escapes loginToYouTube
            // instead of returning false, and parse turns it into a bare Exception.
            using (HttpWebResponse theResponse = (HttpWebResponse)theRequest.GetResponse())
            {
                using (StreamReader sr = new StreamReader(theResponse.GetResponseStream()))
                {
                    loginDoc = sr.ReadToEnd();
                }

                mInfo.Cookie.Cookies.Add(theResponse.Cookies);
            }

            try
            {
                // Any failure while finding or posting the form is caught here, its message
                // written to the console, and reported as false. This includes the plain
                // Exceptions SubmitForm throws for a rejected login. login then turns false into
                // LoginException.
                string loginForm = this.FindLoginForm(loginDoc);
                this.SubmitForm(userName, password, loginForm, loginUrl, ref mInfo);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Submits the form.
        /// </summary>
        /// <param name="Login">The login.</param>
        /// <param name="Password">The password.</param>
        /// <param name="loginForm">The login form.</param>
        /// <param name="mInfo">The mIinfo.</param>
        private void SubmitForm(string Login, string Password, string loginForm, string realLoginUrl, ref MediaInfo mInfo)
        {
            // The form's action attribute is the post target. If it is absent, actionUrl stays
            // null and HttpWebRequest.Create throws further down.
            Match m = Regex.Match(loginForm, "action=\"(.+?)\"");
            string actionUrl = null;
            if (m.Success)
            {
                actionUrl = m.Groups[1].ToString();
            }

            string postData = null;
            // Singleline lets one <input> tag span lines. Each input adds name=value exactly as
            // written in the HTML, without escaping. An input with no name or no value attribute
            // adds an empty side, for example "=Sign in&". With no inputs at all, postData stays
            // null and the TrimEnd below throws.
            MatchCollection inputMatches = Regex.Matches(loginForm, @"(<input.*?>)", RegexOptions.Singleline);
            foreach (Match match in inputMatches)
            {
                string input = match.Groups[1].ToString();
                string name = Regex.Match(input, "name=\"(.*?)\"", RegexOptions.Singleline).Groups[1].ToString();
                string value = Regex.Match(input, "value=\"(.*?)\"", RegexOptions.Singleline).Groups[1].ToString();

                postData += name + "=" + value + "&";
            }

            // Credentials are inserted escaped right after the empty field markers. For example
            // "GALX=x&Email=&Passwd=&" trims to "GALX=x&Email=&Passwd=", and with user "me+1" and
            // password "p w" it becomes "GALX=x&Email=me%2B1&Passwd=p%20w".
            postData = postData.TrimEnd('&');
            postData = postData.Replace("Email=", "Email=" + Uri.EscapeDataString(Login ?? string.Empty));
            postData = postData.Replace("Passwd=", "Passwd=" + Uri.EscapeDataString(Password ?? string.Empty));

            byte[] data = Encoding.ASCII.GetBytes(postData);

            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(actionUrl);
            if (mInfo.Cookie.Cookies == null)
            {
                mInfo.Cookie.Cookies = new CookieContainer();
            }

            webRequest.CookieContainer = mInfo.Cookie.Cookies;
            // Auto-redirect is turned off so that the 302 reply to the post itself comes back,
            // along with its Location header, which is read further down.
            webRequest.AllowAutoRedirect = false;
            webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:2.0) Gecko/20100101 Firefox/4.0 DravotoVideoDownloader";
            webRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.Referer = realLoginUrl;
            // ContentLength must be set before GetRequestStream and must equal the number of bytes
            // written, which is why it is taken from the same array that is written next.
            webRequest.ContentLength = data.Length;
            Stream str = webRequest.GetRequestStream();
            str.Write(data, 0, data.Length);
            str.Close();

            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                mInfo.Cookie.Cookies.Add(webResponse.Cookies);

                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    // Three outcomes each throw a plain Exception, which loginToYouTube turns into
                    // false. The first is a body containing the incorrect-login text. The second
                    // is any status other than 302 (HttpStatusCode.Redirect), so 200, 301 or 303
                    // all fail. The third is CheckCookieUrl returning false for the Location it
                    // was given.
                    string responce = reader.ReadToEnd();

                    // invalid login
                    if (responce.Contains("your login was incorrect"))
                    {
                        throw new Exception();
                    }
                    else if (webResponse.StatusCode != HttpStatusCode.Redirect)
                    {
                        throw new Exception();
                    }
                    else if (!this.CheckCookieUrl(webResponse.Headers[HttpResponseHeader.Location], ref mInfo))
                    {
                        throw new Exception();
                    }
                }
            }
        }

        /// <summary>
        /// Walks the post-login redirect chain. It GETs p, reads the meta-refresh target from that
        /// page, requests that target without auto-redirect, and if it answered 302 follows the
        /// Location once more. Each reply's cookies go into mInfo. The return value is true only
        /// when that 302 was seen.
        /// </summary>
        private bool CheckCookieUrl(string p, ref MediaInfo mInfo)
        {
            bool isRedirected = false;

            // This hop keeps the default auto-redirect, so the body read below belongs to the
            // final page after any redirects from p.
            HttpWebRequest webRequest2 = (HttpWebRequest)HttpWebRequest.Create(p);

            if (mInfo.Cookie.Cookies == null)
            {
                mInfo.Cookie.Cookies = new CookieContainer();
            }

            webRequest2.CookieContainer = mInfo.Cookie.Cookies;
            string responce;
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest2.GetResponse())
            {
                mInfo.Cookie.Cookies.Add(webResponse.Cookies);

                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responce = reader.ReadToEnd();
                }
            }


            // The refresh URL is quoted with &#39; entities, and HtmlDecode turns entities such as
            // &amp; back into plain characters before the URL is used.
            Match m = Regex.Match(responce, "<meta.*\"refresh\".*?url=&#39;(.*?)&#39;\"");
            string metaRedirect = null;
            if (m.Success)
            {
                //responce['<meta content=\'0; url=https://www.youtube.com/signin?feature=redirect_login&amp;hl=en_US&amp;action_handle_signin=true&v=JOBrIN7h8vU&nomobiletemp=1&authuser=1&nomobiletemp=1&hl=en_US&next=/watch%253Fv=JOBrIN7h8vU\' http-equiv=\'refresh\' id=\'refresh\'>',]
                metaRedirect = System.Web.HttpUtility.HtmlDecode(m.Groups[1].ToString());
            }

            // If the refresh tag was not found, metaRedirect is still null and Create throws. That
            // exception passes through SubmitForm and makes loginToYouTube return false.
            HttpWebRequest webRequest3 = (HttpWebRequest)HttpWebRequest.Create(metaRedirect);
            if (mInfo.Cookie.Cookies == null)
            {
                mInfo.Cookie.Cookies = new CookieContainer();
            }

            webRequest3.CookieContainer = mInfo.Cookie.Cookies;
            // Auto-redirect is off again so that a 302 on this hop can be seen and its Location
            // taken by hand.
            webRequest3.AllowAutoRedirect = false;

            string loc = string.Empty;
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest3.GetResponse())
            {
                mInfo.Cookie.Cookies.Add(webResponse.Cookies);

                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responce = reader.ReadToEnd();

                    // The Location is taken only when the refresh target's host does not contain
                    // "youtube" and the reply status is exactly 302. In every other case
                    // isRedirected stays false, so CheckCookieUrl returns false and SubmitForm
                    // throws.
                    if (!new Uri(metaRedirect).Host.Contains("youtube"))
                    {
                        if (webResponse.StatusCode == HttpStatusCode.Redirect)
                        {
                            loc = webResponse.Headers[HttpResponseHeader.Location];
                            isRedirected = true;
                        }
                    }
                }
            }

            if (isRedirected)
            {
                // The last hop uses the default auto-redirect and keeps only the cookies; its body
                // is never read.
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(loc);
                if (mInfo.Cookie.Cookies == null)
                {
                    mInfo.Cookie.Cookies = new CookieContainer();
                }

                webRequest.CookieContainer = mInfo.Cookie.Cookies;
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    mInfo.Cookie.Cookies.Add(webResponse.Cookies);
                }
            }
            return isRedirected;
        }

        /// <summary>
        /// Finds the login form.
        /// </summary>
        /// <param name="loginPage">The login page.</param>
        /// <returns>login form html</returns>
        private string FindLoginForm(string loginPage)
        {
            // The lazy .+? with Singleline runs from the opening tag to the first </form>. With no
            // match, Groups[1] is an empty string. SubmitForm then finds no inputs and fails on
            // the null postData, so the login reports false.
            Match m = Regex.Match(loginPage, @"(<form\s*id=""gaia_loginform"".+?</form>)", RegexOptions.Singleline);
            return m.Groups[1].ToString();
        }

        /// <summary>
        /// Logins the specified m info.
        /// </summary>
        /// <param name="mInfo">The m info.</param>
        private void login(ref MediaInfo mInfo)
        {
            // The bool from loginToYouTube becomes an exception, because parse signals every
            // outcome through exception types rather than return values.
            if (!this.loginToYouTube(mInfo.Login.Login, mInfo.Login.Password, ref mInfo))
                throw new LoginException();
        }

        /// <summary>
        /// Creates the login cookies.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="mInfo">The m info.</param>
        /// <returns>true/false</returns>
        private bool createLoginCookies(string url, ref MediaInfo mInfo)
        {
            bool isRedirected = false;

            string responce = null;
            CookieContainer cookie = mInfo.Cookie.Cookies;
            bool isOk = DownloadProcessor.requestSource(url, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref cookie, ref responce);
            if (!isOk)
            {
                throw new LoginException();
            }

            //вот тут он ставит куки!!!!!!!!!!!!!!!!!!!!!!!!!
            mInfo.Cookie.Cookies = cookie;

            Match m = Regex.Match(responce, "<meta.*\"refresh\".*?url=&#39;(.*?)&#39;\"");
            string metaRedirect = null;
            if (m.Success)
            {
                metaRedirect = Uri.UnescapeDataString(m.Groups[1].ToString());
            }

            HttpWebRequest webRequest2 = this.createRequest(metaRedirect, mInfo);
            webRequest2.AllowAutoRedirect = true;

            string loc = string.Empty;
            using (HttpWebResponse webResponse = this.createResponse(webRequest2, ref mInfo))
            {
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responce = reader.ReadToEnd();

                    if (!new Uri(metaRedirect).Host.Contains("youtube"))
                    {
                        if (webResponse.StatusCode == HttpStatusCode.Redirect)
                        {
                            loc = webResponse.Headers[HttpResponseHeader.Location];
                            isRedirected = true;
                        }
                    }
                }
            }

            if (isRedirected)
            {
                HttpWebRequest webRequest = this.createRequest(metaRedirect, mInfo);
                using (HttpWebResponse webResponse = this.createResponse(webRequest, ref mInfo))
                {
                }
            }

            return isRedirected;
        }

        /// <summary>
        /// Creates the response.
        /// </summary>
        /// <param name="webRequest">The web request.</param>
        /// <param name="mInfo">The m info.</param>
        /// <returns>http web response</returns>
        private HttpWebResponse createResponse(HttpWebRequest webRequest, ref MediaInfo mInfo)
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();
            mInfo.Cookie.Cookies.Add(httpWebResponse.Cookies);
            return httpWebResponse;
        }

        /// <summary>
        /// Creates the request.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="mInfo">The m info.</param>
        /// <returns>web request</returns>
        private HttpWebRequest createRequest(string url, MediaInfo mInfo)
        {
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);

            webRequest.AllowAutoRedirect = true;
            webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:2.0) Gecko/20100101 Firefox/4.0";
            webRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            if (!string.IsNullOrEmpty(mInfo.Proxy.ProxyUrl))
            {
                webRequest.Proxy = new WebProxy(mInfo.Proxy.ProxyUrl);
                if (!string.IsNullOrEmpty(mInfo.Proxy.ProxyLogin) && !string.IsNullOrEmpty(mInfo.Proxy.ProxyPassword))
                {
                    webRequest.Proxy.Credentials = new NetworkCredential(mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword);
                }
            }
            else
            {
                webRequest.Proxy = null;
            }

            if (mInfo.Cookie.Cookies != null)
            {
                webRequest.CookieContainer = mInfo.Cookie.Cookies;
            }

            return webRequest;
        }

        public class YouTubeEntry
        {
            public string Url;
            public string Quality;
            public string FallbackHost;
            public string Type;
            public string Itag;
            public string Sig;
        }

        private bool parseParams(string fmtMap, List<YouTubeEntry> YouTubeEntries)
        {
            return true;
        }

        /// <summary>
        /// rss parser.
        /// </summary>
        /// <param name="mInfo">media info</param>
        /// <param name="htmlDocument">html document</param>
        /// <param name="videoKey">video key</param>
        private void rss(ref MediaInfo mInfo, string htmlDocument, string videoKey)
        {
            // get_video_info returns a form-encoded document. rssMetadata decodes each field it
            // reads, so the reply is split as it came.
            string url = "http://www.youtube.com/get_video_info?video_id="+ videoKey + "&el=info&sts=15920";
            string rssDocument = null;
            CookieContainer cookie = mInfo.Cookie.Cookies;
            // Same cookie pattern as the page request in parse: the local is passed by ref and
            // written back below. A failed request or an empty reply both raise ParsingException,
            // which parse treats as a cue to use the html path.
            bool isOk = DownloadProcessor.requestSource(url, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref cookie, ref rssDocument);
            if (!isOk)
            {
                throw new ParsingException();
            }

            //вот тут он ставит куки!!!!!!!!!!!!!!!!!!!!!!!!!
            mInfo.Cookie.Cookies = cookie;

            if (string.IsNullOrEmpty(rssDocument))
            {
                throw new ParsingException();
            }

            // A ParsingException is rethrown as a new ParsingException and anything else as a bare
            // Exception. parse catches both alike and falls back to html.
            try
            {
                this.rssMetadata(ref mInfo, rssDocument);
            }
            catch (ParsingException)
            {
                throw new ParsingException();
            }
            catch
            {
                throw new Exception();
            }
        }

        private List<YouTubeEntry> GetYoutubeEntries(string fmtMap)
        {
            List<YouTubeEntry> YouTubeEntries = new List<YouTubeEntry>();
            string fmtMapWithoutCodex = Regex.Replace(fmtMap, @"\+codecs="".*?""", "");
            string[] entriesA = fmtMapWithoutCodex.Split(',');
            foreach (string entry in entriesA)
            {
                YouTubeEntry ent = new YouTubeEntry();

                string[] parameters = Regex.Split(entry, @"\\u0026");

                foreach (string parameter in parameters)
                {
                    Regex r = new Regex(@"=");
                    string[] parts = r.Split(parameter, 2);
                    switch (parts[0])
                    {
                        case "itag":
                            ent.Itag = parts[1];
                            break;
                        case "url":
                            ent.Url = parts[1];
                            break;
                        case "quality":
                            ent.Quality = parts[1];
                            break;
                        case "sig":
                            ent.Sig = parts[1];
                            break;
                        case "s":
                            {
                                var aes = new Aes.AesCrypto();
                                var decoded = aes.decryptYoutubeSignature(parts[1]);

                                ent.Sig = Convert.ToString(decoded);
                            }
                            break;
                        case "fallback_host":
                            ent.FallbackHost = parts[1];
                            break;
                        case "type":
                            ent.Type = parts[1];
                            break;
                        default:
                            break;
                    }
                }

                ent.Url += string.IsNullOrEmpty(ent.Sig) ? "" : "&signature=" + ent.Sig;

                if (CheckEntry(ent))
                {
                    YouTubeEntries.Add(ent);
                }
            }

            return YouTubeEntries;
        }

        private bool CheckEntry(YouTubeEntry entry)
        {
            return (!string.IsNullOrEmpty(entry.FallbackHost) && !string.IsNullOrEmpty(entry.Itag) && !string.IsNullOrEmpty(entry.Quality) && !string.IsNullOrEmpty(entry.Type) && !string.IsNullOrEmpty(entry.Url));
        }

        /// <summary>
        /// Resolves the stream links from the stream map.
        /// </summary>
        /// <param name="rssDoc">rss document</param>
        /// <param name="mInfo">media info</param>
        private void resolveLink(string rssDoc, ref MediaInfo mInfo)
        {
            Regex regex = new Regex("\"url_encoded_fmt_stream_map\":\\s\"(.*?)\"");
            Match match = regex.Match(rssDoc);
            string fmtMap = Uri.UnescapeDataString(match.Groups[1].ToString());

            List<YouTubeEntry> entries = this.GetYoutubeEntries(fmtMap);

            foreach (YouTubeEntry entry in entries)
            {
                string key = this.ConvertQualityID(Convert.ToInt32(entry.Itag));

                if (key.Equals("flv_NQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Original"));
                }

                if (key.Equals("mp4_HQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Low"));
                }

                if (key.Equals("flv_HQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Medium"));
                }

                if (key.Equals("flv_MQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Good"));
                }

                if (key.Equals("mp4_HD"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "High"));
                }

                if (key.Equals("mp4_HD2"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Best"));
                }

                if (key.Equals("3gp_HQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "High Mobile"));
                }

                if (key.Equals("3gp_NQ"))
                {
                    mInfo.QualityInfos.Add(this.createQuality(key, entry.Url, "Normal Mobile"));
                }
            }
        }

        private static string GetFmtMap(string RssDoc)
        {
            string fmtMap = string.Empty;
            WebParser.getHtmlElement(RssDoc, "url_encoded_fmt_stream_map=", null, ref fmtMap);
            return fmtMap;
        }

        private bool Try2(string FmtMap, List<YouTubeEntry> YouTubeEntries)
        {
            return true;
        }

        private bool Try3(string FmtMap, List<YouTubeEntry> YouTubeEntries)
        {
            return true;
        }

        private bool Try1(string FmtMap, List<YouTubeEntry> YouTubeEntries)
        {
            return true;
        }

        /// <summary>
        /// Reads the title, duration and thumbnail fields from the info-endpoint reply and writes
        /// them into mInfo. Only a missing title is an error. Duration and thumbnail are set only
        /// when found.
        /// </summary>
        private void rssMetadata(ref MediaInfo mInfo, string rssDocument)
        {
            string title = null;
            // The title is looked up three ways, first found wins: as an "&title=" field ending at
            // the next "&", then as the same field with no end marker, and finally as an HTML
            // <title> element.
            if (!(WebParser.getHtmlElement(rssDocument, "&title=", "&", ref title) || WebParser.getHtmlElement(rssDocument, "&title=", null, ref title)))
            {
                WebParser.getHtmlElement(rssDocument, "<title>", "</title>", ref title);
            }

            if (string.IsNullOrEmpty(title))
            {
                throw new ParsingException();
            }

            // The title is converted in place through the ref argument before being stored.
            HexProcessor.fromUTF8toString(title, ref title);
            mInfo.Title = title;

            string duration = null;
            // Duration is looked up only with an "&" end marker. If the value is not all digits,
            // Convert.ToInt32 throws FormatException, which rss reports as a bare Exception, so
            // parse then runs the html path.
            WebParser.getHtmlElement(rssDocument, "&length_seconds=", "&", ref duration);

            if (!string.IsNullOrEmpty(duration))
            {
                mInfo.Duration = Convert.ToInt32(duration);
            }

            string thumbnail = null;
            // Same two-step lookup as the title: first ending at "&", then with no end marker.
            WebParser.getHtmlElement(rssDocument, "&thumbnail_url=", "&", ref thumbnail);
            if (string.IsNullOrEmpty(thumbnail))
            {
                WebParser.getHtmlElement(rssDocument, "&thumbnail_url=", null, ref thumbnail);
            }

            if (!string.IsNullOrEmpty(thumbnail))
            {
                HexProcessor.fromUTF8toString(thumbnail, ref thumbnail);
                mInfo.ThumbUrl = thumbnail;
            }
        }

        /// <summary>
        /// html parser.
        /// </summary>
        /// <param name="mInfo">media info</param>
        /// <param name="htmlDocument">html document</param>
        /// <param name="videoKey">video key</param>
        private void html(ref MediaInfo mInfo, string htmlDocument, string videoKey)
        {
            string metadata = null;

            string alertContent = null;

            // Either of two script markers counts as proof that the page carries a player. What
            // lies between them is read but not used further in this method.
            if (!(WebParser.getHtmlElement(htmlDocument, "var swfHTML =", "document.write(swfHTML)", ref metadata) || WebParser.getHtmlElement(htmlDocument, "var featuredVideoMetadata", "playnav.setInitialView('play')", ref metadata)))
            {
                // With no player marker, the page's alert box decides the error: no alert box
                // gives NeedLoginException, an alert mentioning "UMG" gives RegionException, and
                // any other alert gives ParsingException.
                if (!WebParser.getHtmlElement(htmlDocument, "<div  class=\"yt-alert-content\">", "</div>", ref alertContent))
                {
                    throw new NeedLoginException();
                }

                bool isUMG = false;
                WebParser.isExpressionExist(alertContent, "UMG", ref isUMG);
                if (isUMG)
                {
                    throw new RegionException();
                }

                throw new ParsingException();
            }

            // httpMetadata overwrites Title and may overwrite Duration, even if rss had already
            // set them before it failed.
            try
            {
                this.httpMetadata(ref mInfo, videoKey);
            }
            catch (ParsingException)
            {
                throw new ParsingException();
            }
            catch
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// http metadata parser.
        /// </summary>
        /// <param name="mInfo">media info</param>
        /// <param name="videoKey">video key</param>
        private void httpMetadata(ref MediaInfo mInfo, string videoKey)
        {
            // Metadata here comes from the gdata feed entry for the key rather than from the
            // downloaded page. parseXmlValues and parseXML are each given the URL, not a fetched
            // document.
            string url = "http://gdata.youtube.com/feeds/api/videos/" + videoKey;

            var tags = new List<string>();
            tags.Add("title");

            var resultTable = new Hashtable();

            if (!WebParser.parseXmlValues(url, tags, ref resultTable))
            {
                throw new ParsingException();
            }

            // The Hashtable indexer returns null for a missing key, so a feed without a title
            // makes ToString throw NullReferenceException. html then reports that as a bare
            // Exception.
            mInfo.Title = resultTable["title"].ToString();

            var tags2 = new List<string> { "seconds" };
            var result2 = new Hashtable();

            // Duration is optional. If the yt:duration lookup fails, Duration keeps the value it
            // had, possibly one set by rssMetadata.
            if (WebParser.parseXML(url, "yt:duration", tags2, ref result2))
            {
                if (!string.IsNullOrEmpty(result2["seconds"].ToString()))
                {
                    mInfo.Duration = Convert.ToInt32(result2["seconds"]);
                }
            }

            // The thumbnail address is built from the key alone, with no request, so it is set
            // whether or not the image exists.
            mInfo.ThumbUrl = "http://i3.ytimg.com/vi/" + videoKey + "/default.jpg";
        }

        #endregion Methods
    }
}
