using CommonLib;
using System;
using System.Net;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class PhotobucketImpl : IVideoHoster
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
            String thumbUrl = String.Empty;
            String mediaUrl = String.Empty;

            WebParser.getHtmlElement(source, "og:title\" content=\"", "\"", ref title);
            mInfo.Title = title;

            WebParser.getHtmlElement(source, "thumbUrl\":\"", "\"", ref thumbUrl);
            thumbUrl = Uri.UnescapeDataString(thumbUrl);
            // Backslashes are removed after decoding, so an encoded backslash "%5C" is removed as
            // well.
            thumbUrl = thumbUrl.Replace("\\", "");
            mInfo.ThumbUrl = thumbUrl;

            WebParser.getHtmlElement(source, "downloadUrl\":\"", "\"", ref mediaUrl);
            mediaUrl = Uri.UnescapeDataString(mediaUrl);
            // The download address gets the same decode-then-strip treatment as the thumbnail.
            mediaUrl = mediaUrl.Replace("\\", "");

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.MP4;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;

            mInfo.QualityInfos.Add(qInfo);

            // An empty download address is removed here and ends the loop; otherwise its size is
            // probed with the page's cookies.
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
