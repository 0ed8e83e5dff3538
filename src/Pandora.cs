/*
 * Fills a MediaInfo for a page whose address carries ch_userid and prgid parameters. Those
 * parameters are forwarded to a player query endpoint, and the text it returns supplies the title,
 * the thumbnail and one FLV link per entry in its limelight block. Each link starts from the
 * response's vodUrl, rerouted through trans-idx.tvii.com. Its host tag and quality folder are
 * rewritten for the entry, and the entry's own value is appended as the query. Sizes are then
 * probed with the caller's proxy and cookies.
 */
using System;
using WebProcessor;
using CommonLib;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;

namespace ParserLib.VideoHosts
{
    class Pandora : IVideoHoster
    {
        /// <summary>
        /// Read-only pair for one limelight entry: its key (the quality, such as sd) and its value
        /// (the part appended to the base URL).
        /// </summary>
        private class QualityUrlProperties
        {
            private string url;
            private string quality;

            public string Url
            {
                get
                {
                    return url;
                }
            }

            public string Quality
            {
                get
                {
                    return quality;
                }
            }

            public QualityUrlProperties(string url, string quality)
            {
                this.url = url;
                this.quality = quality;
            }
        }

        public void parse(ref MediaInfo mInfo)
        {
            string userid = "";
            string prgid = "";
            // Missing parameters leave the strings empty, and the query is still sent with those
            // empty parts.
            ParseUrl(mInfo.PageUrl, ref userid, ref prgid);
            string playerResponse = GetPlayerResponse(userid, prgid);
            mInfo.Title = GetTitle(playerResponse);

            string thumbnail = string.Empty;
            // The pattern expects the key, three tabs, a colon and a space. Any other spacing
            // finds nothing and leaves ThumbUrl as it was.
            WebParser.getHtmlElement(playerResponse, "thumbnail\"\t\t\t: \"", "\"", ref thumbnail);
            if( !String.IsNullOrEmpty( thumbnail ))
            {
                mInfo.ThumbUrl = thumbnail;
            }
            List<string> qualityUrls = GetQualityUrls(playerResponse);

            foreach (string url in qualityUrls)
            {
                CommonLib.QualityInfo videoQi = new CommonLib.QualityInfo();
                videoQi.ContainetType = CommonLib.ContainerType.FLV;
                // The label is read from the whole finished URL, whose quality folder was
                // rewritten by UpdateUrlBase. hd is tested before sd and vld, and anything else is
                // Normal.
                if (url.Contains("hd"))
                {
                    videoQi.QualityType = "HD";
                }
                else if (url.Contains("sd"))
                {
                    videoQi.QualityType = "High";
                }
                else if (url.Contains("vld"))
                {
                    videoQi.QualityType = "Medium";
                }
                else
                {
                    videoQi.QualityType = "Normal";
                }
                videoQi.MediaUrl = url;
                mInfo.QualityInfos.Add(videoQi);
            }

            // Because the loop ends right after a removal, at most one empty link is dropped, and
            // links after it get no size.
            foreach (CommonLib.QualityInfo qInfo in mInfo.QualityInfos)
            {
                if (string.IsNullOrEmpty(qInfo.MediaUrl))
                {
                    mInfo.QualityInfos.Remove(qInfo);
                    break;
                }

                int res = 0;
                if (DownloadProcessor.getMediaSize(
                    qInfo.MediaUrl,
                    mInfo.Proxy.ProxyUrl,
                    mInfo.Proxy.ProxyLogin,
                    mInfo.Proxy.ProxyPassword,
                    mInfo.Cookie.Cookies,
                    ref res))
                {
                    qInfo.FileSize = res;
                }
            }
        }

        /// <summary>
        /// Each matching part is kept whole, name included: ...?ch_userid=7&amp;prgid=42 gives
        /// userid ch_userid=7 and prgid prgid=42, ready to be joined into the player query. When
        /// several parts match, the last one wins.
        /// </summary>
        private void ParseUrl(string url, ref string userid, ref string prgid)
        {
            string[] parts = url.Split(new char[] { '?', '&' });
            foreach( string part in parts )
            {
                if (part.Contains("ch_userid"))
                {
                    userid = part;
                }
                if (part.Contains("prgid"))
                {
                    prgid = part;
                }
            }
        }

        /// <summary>
        /// No proxy or cookies from mInfo reach this request. A failed response surfaces as the
        /// WebException thrown by GetResponse.
        /// </summary>
        private string GetPlayerResponse(string userid, string prgid)
        {
            WebRequest req = WebRequest.Create("http://channel.pandora.tv/video/php/php.player.query.php?"
                + prgid + "&" + userid + "&HIT=off&player=channel&count=on&dummy=70615");
            using (WebResponse resp = req.GetResponse())
            using (Stream resStream = resp.GetResponseStream())
            using (StreamReader reader = new StreamReader(resStream))
            {
                // Returns the whole player response text.
                return reader.ReadToEnd();
            }
        }

        private List<string> GetQualityUrls(string playerResponse)
        {
            // Each entry gets its own URL from a freshly read base, so the rewrites for one
            // quality don't carry into the next.
            List<QualityUrlProperties> qualityUrlProps = GetQualityUrlProperties(playerResponse);
            List<string> qualityUrls = new List<string>();
            qualityUrlProps.ForEach(q =>
            {
                qualityUrls.Add(MakeQualityUrl(playerResponse, q));
            });
            return qualityUrls;
        }

        private List<QualityUrlProperties> GetQualityUrlProperties(string playerResponse)
        {
            // The capture is all text after the colon that follows the first "limelight" key.
            // Splitting on braces and taking index 1 keeps only the first {...} body; text without
            // a brace makes that index throw.
            string s = Regex.Match(playerResponse, @".*?\""limelight\"".*?:(.+)", RegexOptions.Singleline).Groups[1].ToString();
            s = s.Split(new char[] { '{', '}' })[1];
            // Entries are split on commas, so each piece must be exactly one "key":"value" pair. A
            // piece with fewer than three quotes makes the [3] index throw.
            string[] urlProps = s.Split(',');

            List<QualityUrlProperties> qualityUrlProps = new List<QualityUrlProperties>();
            foreach (string urlProp in urlProps)
            {
                // For a pair "sd":"x", index 1 is the quality sd and index 3 is its url part x.
                string url = urlProp.Split('\"')[3];
                string quality = urlProp.Split('\"')[1];
                qualityUrlProps.Add(new QualityUrlProperties(url, quality));
            }

            return qualityUrlProps;
        }

        private string MakeQualityUrl(string playerResponse, QualityUrlProperties qProp)
        {
            string urlBase = GetUrlBase(playerResponse);
            UpdateUrlBase(ref urlBase, qProp);
            // For base X? and entry value v, the result is X?v&ms=0.
            return urlBase + qProp.Url + "&ms=0";
        }

        /// <summary>
        /// hd is tested first, then vld, then sd, each as a plain substring anywhere in the base.
        /// flv is returned when none of them occur, and becomes the folder name swapped in
        /// UpdateUrlBase.
        /// </summary>
        private string GetDefaultQuality(string urlBase)
        {
            if (urlBase.Contains("hd"))
            {
                return "hd";
            }
            else if (urlBase.Contains("vld"))
            {
                return "vld";
            }
            else if (urlBase.Contains("sd"))
            {
                return "sd";
            }
            else
            {
                return "flv";
            }
        }

        private string GetUrlBase(string playerResponse)
        {
            // The greedy capture runs from the colon after vodUrl to the last "filesize" key.
            // Index 1 of its quote split is the first quoted value.
            string s = Regex.Match(playerResponse, @".*?\""vodUrl\"".*?:(.+)\""filesize\""", RegexOptions.Singleline).Groups[1].ToString();
            string[] url = s.Split('\"');
            string urlBase = url[1] + "?";
            return urlBase.Replace("http://", "http://trans-idx.tvii.com/");
        }

        private string GetTitle(string playerResponse)
        {
            // The title is cut at the quotes before it is unescaped, so an escaped quote stays in it.
            string s = Regex.Match(playerResponse, @".*?\""vodTitle\"".*?:(.+)\""thumbnail\""", RegexOptions.Singleline).Groups[1].ToString();
            // Index 1 is the first quoted text after the colon that follows the vodTitle key;
            // percent escapes in it are then decoded.
            return Uri.UnescapeDataString(s.Split('\"')[1]);
        }

        private void UpdateUrlBase(ref string urlBase, QualityUrlProperties qProp)
        {
            string defaultQuality = GetDefaultQuality(urlBase);

            // The default quality gets the flvorgx host tag and every other quality gets flvchmt.
            // A base holding flvcdn and /sd/ gives flvorgx with /sd/ for entry sd, and flvchmt
            // with /hd/ for entry hd.
            if (urlBase.Contains("flvcdn2"))
            {
                if (qProp.Quality == defaultQuality)
                {
                    urlBase = urlBase.Replace("flvcdn2", "flvorgx2");
                }
                else
                {
                    urlBase = urlBase.Replace("flvcdn2", "flvchmt2");
                }
            }
            else
            {
                if (qProp.Quality == defaultQuality)
                {
                    urlBase = urlBase.Replace("flvcdn", "flvorgx");
                }
                else
                {
                    urlBase = urlBase.Replace("flvcdn", "flvchmt");
                }
            }

            // Only a folder written exactly as /default/ is swapped. If the default was matched
            // elsewhere in the base, the folder stays as it was.
            urlBase = urlBase.Replace("/" + defaultQuality + "/", "/" + qProp.Quality + "/");
        }
    }
}
