/*
 * Fills a MediaInfo for one site by reading title and thumbnail from the page's og meta tags. It
 * does not look for a media link in the page; it builds the mp4 address from path segments of the
 * thumbnail URL. It then probes the file size and sets the shared download settings to a single
 * chunk with the default method.
 */
#region

using System.Net;
using CommonLib;
using WebProcessor;

#endregion

namespace ParserLib.VideoHosts
{
    internal class TagStory : IVideoHoster
    {
        #region Public Methods and Operators

        public void parse(ref MediaInfo mInfo)
        {
            string data = string.Empty;
            // The cookie container is copied into a local because a property cannot be passed by
            // ref. The updated container is written back after the request.
            CookieContainer tmpCookies = mInfo.Cookie.Cookies;
            if (
                !DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword, null, ref tmpCookies, ref data))
                throw new ParsingException();
            mInfo.Cookie.Cookies = tmpCookies;

            string title = string.Empty;
            WebParser.getHtmlElement(data, "og:title\" content=\"", "\"", ref title);
            mInfo.Title = title;

            string thumb = string.Empty;
            WebParser.getHtmlElement(data, "og:image\" content=\"", "\"", ref thumb);
            mInfo.ThumbUrl = thumb;

            // This takes the text between "snapshot/" and "/snapshot" in the thumbnail URL. If the
            // thumbnail has no "snapshot/", splitted has one element and indexing [1] throws, so
            // the parse ends with an exception.
            var splitted = thumb.Split(new[] {"snapshot/"}, System.StringSplitOptions.None);
            splitted = splitted[1].Split(new[] {"/snapshot"}, System.StringSplitOptions.None);

            splitted = splitted[0].Split('/');

            // This needs at least three segments. For example, segments a, b and c give base +
            // "a/b/c/c.NORMAL.mp4", because the third segment is used both as a folder and as the
            // file name.
            string videoUrl = "http://tag-media.makeshop.co.kr/video/" + splitted[0] +
                              "/" + splitted[1] + "/" + splitted[2] +
                              "/" + splitted[2] + ".NORMAL.mp4";

            var qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.mp4;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = videoUrl;
            mInfo.QualityInfos.Add(qInfo);

            // The first entry with an empty URL is removed, and the loop then exits at once. Going
            // on with the foreach after Remove would throw. Entries after the removed one do not
            // get a size.
            foreach (QualityInfo it in mInfo.QualityInfos)
            {
                if (string.IsNullOrEmpty(it.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(it);
                    break;
                }

                int fileSize = 0;
                if (
                    DownloadProcessor.getMediaSize(it.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                        mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref fileSize))
                    it.FileSize = fileSize;
            }

            // These are static settings shared with the rest of the program. They overwrite
            // whatever an earlier parse set, so they apply to the next download.
            Constants.MAX_CHUNK_COUNT = 1;
            Constants.DOWNLOAD_METHOD_TYPE = DownloadMethodType.DEFAULT;
        }

        #endregion
    }
}
