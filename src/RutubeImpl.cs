/*
 * Fills a MediaInfo from two XML API replies keyed by the 32-hex-digit id in the page address: one
 * carries the metadata, the other the play options. Both requests reuse the caller's proxy and
 * cookie jar. Replies go through loadXml, so a reply that isn't XML raises ParsingException just
 * like a failed request. The one link produced is a STREAM entry labelled Normal, which is then
 * probed for its size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using WebProcessor;
using CommonLib;

namespace ParserLib.VideoHosts
{
    class RutubeImpl : IVideoHoster
    {
        #region IVideoHoster Members

        /// <summary>
        /// Reads title, thumbnail and duration from the video API and the m3u8 stream link from
        /// the play options API, both by the address's id; throws ParsingException when a reply
        /// or the link is missing.
        /// </summary>
        public void parse(ref MediaInfo mInfo)
        {
            String source = String.Empty;
            CookieContainer _cookies = mInfo.Cookie.Cookies;

            //http://rutube.ru/video/a1b2c3d4e5f60718293a4b5c6d7e8f90/
            Match idMatch = Regex.Match(mInfo.PageUrl, "/video/([0-9a-f]{32})");
            if (!idMatch.Success)
            {
                throw new ParsingException();
            }

            String id = idMatch.Groups[1].Value;

            //http://rutube.ru/api/video/a1b2c3d4e5f60718293a4b5c6d7e8f90/?format=xml
            String url = "http://rutube.ru/api/video/" + id + "/?format=xml";
            if (!DownloadProcessor.requestSource(url,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref source))
            {
                throw new ParsingException();
            }

            // The jar is written back after each request, so cookies from the first reply go along
            // with the second request and with the size probe.
            mInfo.Cookie.Cookies = _cookies;

            List<String> nodeList = new List<String>();
            nodeList.Add("title");
            nodeList.Add("thumbnail_url");
            nodeList.Add("duration");

            Hashtable videoHash = new Hashtable();
            // parseXmlValues fills the table keyed by node name. A name left out of the table
            // reads back as null, because the Hashtable indexer returns null for a missing key, so
            // Title or ThumbUrl can end up null.
            WebParser.parseXmlValues(loadXml(source), nodeList, ref videoHash);
            mInfo.Title = (String)videoHash["title"];
            mInfo.ThumbUrl = (String)videoHash["thumbnail_url"];
            // The duration text is turned into seconds by totalSeconds and truncated to int.
            mInfo.Duration = (int)WebParser.totalSeconds((String)videoHash["duration"]);

            //http://rutube.ru/api/play/options/a1b2c3d4e5f60718293a4b5c6d7e8f90/?format=xml
            url = "http://rutube.ru/api/play/options/" + id + "/?format=xml";
            // The same source string and jar are reused, so the second reply replaces the first.
            if (!DownloadProcessor.requestSource(url,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref source))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            nodeList = new List<String>();
            nodeList.Add("m3u8");

            Hashtable optionsHash = new Hashtable();
            WebParser.parseXmlValues(loadXml(source), nodeList, ref optionsHash);
            String mediaUrl = (String)optionsHash["m3u8"];
            if (String.IsNullOrEmpty(mediaUrl))
            {
                throw new ParsingException();
            }

            QualityInfo qInfo = new QualityInfo();
            // The m3u8 link is stored as a STREAM entry, the only entry this method adds.
            qInfo.ContainetType = ContainerType.STREAM;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;
            mInfo.QualityInfos.Add(qInfo);

            // The loop covers every entry in mInfo.QualityInfos, not only the one just added.
            // Because it stops after a removal, at most one empty entry is dropped, and later
            // entries get no size.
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

        /// <summary>
        /// Loads an API reply as XML; throws ParsingException when it is not XML.
        /// </summary>
        private static XmlDocument loadXml(String source)
        {
            XmlDocument document = WebParser.readXml(source);
            if (document == null)
            {
                throw new ParsingException();
            }

            return document;
        }

        #endregion
    }
}
