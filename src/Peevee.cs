/*
 * Fetches a PeeVee page, takes the title and a player path from the HTML, and builds both the
 * thumbnail and the FLV media URLs from that path. A single FLV entry is added to the quality list
 * and its file size is looked up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using CommonLib;
using WebProcessor;
using Aes;

namespace ParserLib.VideoHosts
{
    class Peevee : IVideoHoster
    {
        public void parse(ref MediaInfo mInfo)
        {
            // リクエスト
            string originalHtml = string.Empty;
            CookieContainer    cookies      = mInfo.Cookie.Cookies;

            // The refreshed cookie container is stored back so the size request below uses it.
            if (!DownloadProcessor.requestSource(mInfo.PageUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                mInfo.Proxy.ProxyPassword, null, ref cookies, ref originalHtml))
            {
                throw new ParsingException();
            }
            mInfo.Cookie.Cookies = cookies;

            // タイトル取得
            string title = string.Empty;
            WebParser.getHtmlElement(originalHtml, "<em>", "</em>", ref title);
            // Unlike other fields, the title is assigned even when nothing was found.
            mInfo.Title = title;

            // ThumbURL取得
            string thumb = String.Empty;
            // The captured path ends at the first ".", so it holds no extension.
            WebParser.getHtmlElement(originalHtml, "PeeVeePlayer(\"", ".", ref thumb);
            // The path must contain a "/". For "abc/123" this gives ".../img/userimg/123_1.jpg",
            // and the media URL becomes ".../sub/userdir/abc/123.flv".
            mInfo.ThumbUrl = "http://peevee.tv/img/userimg/" + thumb.Split('/')[1] + "_1.jpg";

            // MediaURL取得
            string mediaUrl = "http://peevee.tv/sub/userdir/" + thumb + ".flv";

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);
            // ファイルサイズ取得
            foreach (QualityInfo tmp in mInfo.QualityInfos)
            {
                // Stops right after removing an entry, because changing the list during the
                // foreach would throw on the next step.
                if (string.IsNullOrEmpty(tmp.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(tmp);
                    break;
                }
                int size = 0;
                // The file size is kept only if the size request succeeds.
                if (DownloadProcessor.getMediaSize(tmp.MediaUrl, mInfo.Proxy.ProxyUrl, mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword, mInfo.Cookie.Cookies, ref size))
                {
                    tmp.FileSize = size;
                }
            }
        }
    }
}
