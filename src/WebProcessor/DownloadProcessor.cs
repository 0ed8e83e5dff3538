using System;
using System.IO;
using System.Net;

namespace WebProcessor
{
    /// <summary>
    /// The handlers' HTTP requests: a page's text, and a media file's size.
    /// </summary>
    public static class DownloadProcessor
    {
        /// <summary>
        /// GETs the address through the given proxy (none given: no proxy), sending and keeping
        /// cookies in the container. True with the body on a 2xx answer; false on any failure.
        /// </summary>
        public static bool requestSource(string url, string proxyUrl, string proxyLogin, string proxyPassword,
            string referer, ref CookieContainer cookies, ref string source)
        {
            return download(url, createProxy(proxyUrl, proxyLogin, proxyPassword), referer, ref cookies, ref source);
        }

        /// <summary>
        /// Asks for the headers of the address (HEAD) and puts its Content-Length into size; true
        /// when one came.
        /// </summary>
        public static bool getMediaSize(string url, string proxyUrl, string proxyLogin, string proxyPassword,
            CookieContainer cookies, ref int size)
        {
            try
            {
                HttpWebRequest request = createRequest(url, createProxy(proxyUrl, proxyLogin, proxyPassword), null, cookies);
                request.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.ContentLength < 0)
                        return false;
                    size = (int)response.ContentLength;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// GETs the address through the given proxy (null: no proxy); cookies in and out through
        /// the container, which is made when none is given.
        /// </summary>
        internal static bool download(string url, IWebProxy proxy, string referer, ref CookieContainer cookies,
            ref string source)
        {
            try
            {
                if (cookies == null)
                    cookies = new CookieContainer();
                HttpWebRequest request = createRequest(url, proxy, referer, cookies);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                        return false;
                    source = reader.ReadToEnd();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static HttpWebRequest createRequest(string url, IWebProxy proxy, string referer, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = proxy;
            request.AllowAutoRedirect = true;
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:2.0) Gecko/20100101 Firefox/4.0";
            request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            if (!string.IsNullOrEmpty(referer))
                request.Referer = referer;
            request.CookieContainer = cookies;
            return request;
        }

        private static IWebProxy createProxy(string proxyUrl, string proxyLogin, string proxyPassword)
        {
            if (string.IsNullOrEmpty(proxyUrl))
                return null;
            WebProxy proxy = new WebProxy(proxyUrl);
            if (!string.IsNullOrEmpty(proxyLogin) && !string.IsNullOrEmpty(proxyPassword))
                proxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
            return proxy;
        }
    }
}
