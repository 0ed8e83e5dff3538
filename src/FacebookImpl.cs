/*
 * Fills a MediaInfo with the title, duration, thumbnail and MP4 stream URLs of a Facebook video by
 * downloading pages and cutting values out of their raw source. parse drives the flow: when both
 * login and password are set it first calls login, which posts the site's own login form. It then
 * handles app pages that embed a YouTube video, loads the video page and follows one script
 * redirect if needed. Each request reads its cookies from mInfo.Cookie.Cookies and writes the
 * updated container back, so the session from login carries into every later request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WebProcessor;
using CommonLib;
using System.Net;
using System.IO;

namespace ParserLib.VideoHosts
{
    class FacebookImpl : IVideoHoster
    {
        /// <summary>
        /// Used both as the page to fetch the login form from and as the base URI against which a
        /// relative form action is resolved.
        /// </summary>
        private const string LOGIN_URL = "https://www.facebook.com/login.php";

        /// <summary>
        /// Any failure while logging in is rethrown as LoginException, except exceptions other than
        /// LoginException and ParsingException, which become a plain Exception. A missing SD stream
        /// ends in NeedLoginException or Exception, and a YouTube embed ends in
        /// ContentFromOtherSiteExtension with RedirectUrl already set, so callers must treat that
        /// exception as a result rather than an error.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            if (!(string.IsNullOrEmpty(mInfo.Login.Login) || string.IsNullOrEmpty(mInfo.Login.Password)))
            {
                try
                {
                    login(ref mInfo);
                }
                catch (LoginException)
                {
                    throw new LoginException();
                }
                catch (ParsingException)
                {
                    throw new LoginException();
                }
                catch
                {
                    throw new Exception();
                }
            }

            CookieContainer c = null;

            // App pages are checked for an embedded YouTube video before the normal video page is
            // tried; only the first img src on the page is examined.
            if (mInfo.PageUrl.Contains("apps.facebook"))
            {
                c = mInfo.Cookie.Cookies;
     
                string aSource = null;
                if (!DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref c, ref aSource)) 
                    throw new ParsingException();

                mInfo.Cookie.Cookies = c;

                if (!string.IsNullOrEmpty(aSource) && aSource.Contains("youtube"))
                {
                    string appImgSrc = null;
                    if (WebParser.getHtmlElement(aSource, "<img src=\"", "\"", ref appImgSrc))
                    {
                        if (!string.IsNullOrEmpty(appImgSrc) && appImgSrc.Contains("youtube"))
                        {
                            // The first path segment of exactly 11 id characters is taken as
                            // the video id. With no match the group is empty, so the check below
                            // also covers a failed match.
                            Match m = Regex.Match(appImgSrc, "/([a-zA-Z0-9_-]{11})/");
                            if (!string.IsNullOrEmpty(m.Groups[1].ToString()))
                            {
                                mInfo.RedirectUrl = string.Format("http://www.youtube.com/watch?v={0}", m.Groups[1].ToString());
                                // The exception is how the YouTube link reaches the caller; the
                                // rest of parse does not run.
                                throw new ContentFromOtherSiteExtension();
                            }
                        }
                    }
                }
            }
            bool isExist = false;
            string needLoginStr = "action=\"https://login.facebook.com/login.php";

            // With no "v=" digits in the URL the group is empty, so the request goes to a URL
            // ending in "v=" and the stream markers below are unlikely to be found.
            Match comprMatch = Regex.Match(mInfo.PageUrl, @"v=(\d+)");
            string vpage = "http://www.facebook.com/video/video.php?v=" + comprMatch.Groups[1].ToString();
            c = mInfo.Cookie.Cookies;
            string source = null;
            if (!DownloadProcessor.requestSource(vpage, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref c, ref source))
                throw new ParsingException();
            mInfo.Cookie.Cookies = c;

            if (!(source.Contains("sd_src") || source.Contains("hd_src")))
            {
                string newlink;
                comprMatch = Regex.Match(source, @"window.location.replace\(""(.+?)""\)");

                if (comprMatch.Success)
                {
                    newlink = comprMatch.Groups[1].ToString().Replace("\\/", "/");

                    c = mInfo.Cookie.Cookies;
                    if (!DownloadProcessor.requestSource(newlink, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref c, ref source))
                        throw new ParsingException();

                    mInfo.Cookie.Cookies = c;

                    if (!(source.Contains("sd_src") || source.Contains("hd_src")))
                        throw new NeedLoginException();
                }
                else
                    throw new NeedLoginException();
            }
            
            // The title is HTML-page text between the pageTitle id and </title>; it is optional
            // and left unset when absent.
            string vTitle = null;
            WebParser.getHtmlElement(source, "id=\"pageTitle\">", "</title>", ref vTitle);
            if (!string.IsNullOrEmpty(vTitle))
            {
                vTitle = decString(vTitle);
                vTitle = vTitle.Replace('+', ' ');
                mInfo.Title = vTitle;
            }


            string vDuration = null;
            // Plain form first: "video_duration","95" gives 95. Convert.ToInt32 throws
            // FormatException if the quoted text is not an integer.
            isExist = WebParser.getHtmlElement(source, "\"video_duration\",\"", "\"", ref vDuration);
            if( isExist && !string.IsNullOrEmpty(vDuration) )
            {
                mInfo.Duration = Convert.ToInt32(vDuration);
            }
            else
            {
                // Fallback for escaped script data: the span between video_duration and rotation
                // is unescaped, and then the text between the first ":" and the next "," is handed
                // to totalSeconds.
                isExist = WebParser.getHtmlElement(source, "video_duration", "rotation", ref vDuration);
                if( !string.IsNullOrEmpty(vDuration) )
                {
                    vDuration = DecodeEncodedNonAsciiCharacters(vDuration);
                    vDuration = Uri.UnescapeDataString(vDuration);

                    WebParser.getHtmlElement(vDuration, ":", ",", ref vDuration);
                    if( !string.IsNullOrEmpty(vDuration) )
                    {
                        mInfo.Duration = (int)WebParser.totalSeconds(vDuration);
                    }
                }
            }
            

            string vThumb = null;
            isExist = WebParser.getHtmlElement(source, "\"thumbnail_src\",\"", "\"", ref vThumb);
            if ( isExist && !string.IsNullOrEmpty(vThumb) )
            {
                vThumb = decodeFuckingFacebookEncoding(vThumb);
                mInfo.ThumbUrl = vThumb;
            }
            else
            {
                isExist = WebParser.getHtmlElement(source, "thumbnail_src\\u002522\\u00253A\\u002522", "\\u002522\\u00252C\\u002522", ref vThumb);
                if (!string.IsNullOrEmpty(vThumb))
                {
                    mInfo.ThumbUrl = decodeFuckingFacebookEncoding(vThumb);
                }
            }

            string mediapage = null;

            isExist = WebParser.getHtmlElement(source, "sd_src%22%3A%22", "%22%2C%22", ref mediapage);
            if (isExist == false)
            {
                isExist = WebParser.getHtmlElement(source, "sd_src\\u002522\\u00253A\\u002522", "\\u002522\\u00252C\\u002522", ref mediapage);
                if (isExist == false)
                {
                    bool needLogin = false;
                    isExist = WebParser.isExpressionExist(source, needLoginStr, ref needLogin);
                    if (needLogin)
                        throw new NeedLoginException();

                    throw new Exception();
                }
            }

            // A marker can match with nothing between the delimiters, which still means no usable
            // URL.
            if (string.IsNullOrEmpty(mediapage))
                throw new Exception();

            mediapage = decodeFuckingFacebookEncoding(mediapage);

            QualityInfo qInfoLow = new QualityInfo();

            qInfoLow.ContainetType = ContainerType.MP4;
            qInfoLow.QualityType = "Normal";
            qInfoLow.MediaUrl = mediapage;
            // The SD entry is always added and labelled Normal; the HD entry below is added only
            // when an hd_src URL is present.
            mInfo.QualityInfos.Add(qInfoLow);

            string mediapageHigh = null;
            isExist = WebParser.getHtmlElement(source, "hd_src%22%3A%22", "%22%2C%22", ref mediapageHigh);
            if (isExist == false)
            {
                isExist = WebParser.getHtmlElement(source, "hd_src\\u002522\\u00253A\\u002522", "\\u002522\\u00252C\\u002522", ref mediapageHigh);
            }
            if (!string.IsNullOrEmpty(mediapageHigh))
            {
                mediapageHigh = decodeFuckingFacebookEncoding(mediapageHigh);
                QualityInfo qInfoHigh = new QualityInfo();
                qInfoHigh.ContainetType = ContainerType.MP4;
                qInfoHigh.QualityType = "Best";
                qInfoHigh.MediaUrl = mediapageHigh;
                mInfo.QualityInfos.Add(qInfoHigh);
            }

            // An entry with an empty URL is removed and the loop stops at once, so the list is not
            // enumerated after it changes; entries after it get no size. A failed size request
            // leaves FileSize unchanged.
            foreach (QualityInfo qInfo in mInfo.QualityInfos)
            {
                if (string.IsNullOrEmpty(qInfo.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(qInfo);
                    break;
                }

                int size = 0;  
                if( DownloadProcessor.getMediaSize(qInfo.MediaUrl, 
                    mInfo.Proxy.ProxyUrl, 
                    mInfo.Proxy.ProxyLogin, 
                    mInfo.Proxy.ProxyPassword, 
                    mInfo.Cookie.Cookies, 
                    ref size))
                {
                    qInfo.FileSize = size;
                }
            }



        }

        private static string DecodeEncodedNonAsciiCharacters(string value)
        {
            return Regex.Replace
            (
                value,
                @"\\u(?<Value>[a-zA-Z0-9]{4})",
                m => 
                {
                    return ((char)int.Parse(m.Groups["Value"].Value, System.Globalization.NumberStyles.HexNumber)).ToString();
                }
            );
        }

        private string decodeFuckingFacebookEncoding(string text)
        {
            text = text.Replace("%2F","/");
            text = text.Replace("%5C","");
            text = text.Replace("%3A",":");
            text = text.Replace("%3F","?");
            text = text.Replace("%3D", "=");
            text = text.Replace("%26", "&");

            text = text.Replace("\\u00252F", "/");
            text = text.Replace("\\u00255C", "");
            text = text.Replace("\\u00253A", ":");
            text = text.Replace("\\u00253F", "?");
            text = text.Replace("\\u00253D", "=");
            text = text.Replace("\\u002526", "&");

            return text;
        }
        

        /// <summary>
        /// Fetches the login page, fills its login form with the stored credentials and posts every
        /// input name/value pair found in it. Any exception inside the body, including a failed
        /// fetch, surfaces as LoginException. Session cookies end up in mInfo.Cookie.Cookies.
        /// </summary>
        public void login(ref MediaInfo mInfo)
        {
            try
            {
                string fuckingFbPage = null;
                string fuckingFbPageHtml = null;

                CookieContainer c = mInfo.Cookie.Cookies;
                if (!DownloadProcessor.requestSource(LOGIN_URL, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword, null, ref c, ref fuckingFbPage))
                    throw new ParsingException();

                mInfo.Cookie.Cookies = c;

                // Singleline lets "." span newlines so the whole form is captured. If no form
                // matches, the group is an empty string and the later steps find no fields.
                Match match1 = Regex.Match(fuckingFbPage, @"(<form.+?id=""login_form"".+?</form>)", RegexOptions.Singleline);
                fuckingFbPageHtml = match1.Groups[1].ToString();

                // The rewrite puts name and value attributes into the email and password inputs so
                // that the field scan below picks them up. "$" in the credential is doubled
                // because Regex.Replace would otherwise read it as a group reference.
                fuckingFbPageHtml = Regex.Replace(fuckingFbPageHtml, "<input type=\"text\"(.+?)id=\"email\"(.+?)value=\"\"", "<input type=\"text\"$1id=\"email\"$1name=\"email\"$1value=\"" + mInfo.Login.Login.Replace("$", "$$") + "\"", RegexOptions.Singleline);
                fuckingFbPageHtml = Regex.Replace(fuckingFbPageHtml, "<input type=\"password\"(.+?)id=\"pass\"(.+?)value=\"\"", "<input type=\"password\"$1id=\"pass\"$1name=\"pass\"$1value=\"" + mInfo.Login.Password.Replace("$", "$$") + "\"", RegexOptions.Singleline);

                match1 = Regex.Match(fuckingFbPageHtml, @"action=""(.+?)""");
                string url = null;
                if (match1.Success)
                {
                    url = match1.Groups[1].ToString();
                    Uri actionUri;
                    // The action is resolved against LOGIN_URL and rejected unless its host is
                    // facebook.com or a subdomain; it is then forced to https on the default port
                    // (-1), so the credentials are only posted there. Without a match, url stays
                    // null and the request creation fails, which becomes LoginException.
                    if (!Uri.TryCreate(new Uri(LOGIN_URL), url, out actionUri))
                        throw new LoginException();
                    if (!actionUri.Host.Equals("facebook.com", StringComparison.OrdinalIgnoreCase)
                        && !actionUri.Host.EndsWith(".facebook.com", StringComparison.OrdinalIgnoreCase))
                        throw new LoginException();
                    UriBuilder actionBuilder = new UriBuilder(actionUri);
                    actionBuilder.Scheme = Uri.UriSchemeHttps;
                    actionBuilder.Port = -1;
                    url = actionBuilder.Uri.AbsoluteUri;
                }



                string formData = null;

                // Collects every input with a name followed by a value in single or double quotes,
                // hidden fields included; each value is percent-escaped and joined as name=value
                // pairs separated by "&", with the trailing "&" trimmed.
                MatchCollection matchCollection = Regex.Matches(fuckingFbPageHtml, @"<input.*?name=""(.+?)"".*?value=['""](.*?)['""]", RegexOptions.Singleline);

                string param, val;
                foreach (Match match in matchCollection)
                {
                    if (match.Success)
                    {
                        param = match.Groups[1].ToString();
                        val = match.Groups[2].ToString();

                        // A pass field whose scanned value has three characters or fewer is given
                        // the stored password instead.
                        if (param.Equals("pass")&&val.Length<=3)
                            val = mInfo.Login.Password;

                        formData += param + "=" + Uri.EscapeDataString(val) + "&";
                    }
                }
                formData = formData.TrimEnd(new char[] { '&' });

                // Every value was percent-escaped, so the body holds only ASCII and the byte count
                // matches ContentLength.
                byte[] bytes = Encoding.ASCII.GetBytes(formData);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // Mirrors how the other requests use the proxy settings; credentials are attached
                // only when both login and password are set, and no proxy is used when the URL is
                // empty.
                if (!string.IsNullOrEmpty(mInfo.Proxy.ProxyUrl))
                {
                    request.Proxy = new WebProxy(mInfo.Proxy.ProxyUrl);
                    if (!string.IsNullOrEmpty(mInfo.Proxy.ProxyLogin) && !string.IsNullOrEmpty(mInfo.Proxy.ProxyPassword))
                        request.Proxy.Credentials = new NetworkCredential(mInfo.Proxy.ProxyLogin, mInfo.Proxy.ProxyPassword);
                }
                else
                    request.Proxy = null;

                if (mInfo.Cookie.Cookies != null)
                    request.CookieContainer = mInfo.Cookie.Cookies;

                // The POST's own response is read; a redirect is not followed.
                request.AllowAutoRedirect = false;

                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:2.0) Gecko/20100101 Firefox/4.0";
                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;

                // The body has to be written and the stream closed before GetResponse sends the
                // request.
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                using (HttpWebResponse r = (HttpWebResponse)request.GetResponse())
                {
                    // Cookies from the login response are added to the shared container so parse's
                    // later page requests carry the session.
                    mInfo.Cookie.Cookies.Add(r.Cookies);
                    if (r.StatusCode == HttpStatusCode.Redirect)
                    {
                        string newLocation = r.Headers[HttpResponseHeader.Location];
                    }
                }
                c = mInfo.Cookie.Cookies;

            }
            catch 
            {
                throw new LoginException();
            }
        }

        private string decString(string str)
        {
            string s = str.Replace("\\u00", "%");
            s = Uri.UnescapeDataString(s);
            s = Uri.UnescapeDataString(s);
            return s;
        }

    }
}
