/*
 * Takes title and thumbnail from a page's meta tags, follows the config address embedded in the
 * page's flash variables, and reads the video address from the videoLink element of that XML. The
 * config is parsed with XmlDocument, so malformed text makes LoadXml throw XmlException. A failed
 * request throws ParsingException. If the hashtable filled from the XML does not hold exactly one
 * entry, a plain Exception is thrown instead. The single entry is labelled Normal FLV and then
 * sized.
 */
using CommonLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using WebProcessor;

namespace ParserLib.VideoHosts
{
    class TnaFlixImpl : IVideoHoster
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
            WebParser.getHtmlElement(source, "title\" content=\"", "\"", ref title);
            // Title and thumbnail are stored without an emptiness check.
            mInfo.Title = title;

            String thumbUrl = String.Empty;
            WebParser.getHtmlElement(source, "image\" content=\"", "\"", ref thumbUrl);
            mInfo.ThumbUrl = thumbUrl;

            String tnaFlixConfigUrl = String.Empty;
            String xmlSource = String.Empty;
            // Captures the argument text of the escape("...") call in the page script. It is
            // requested as it stands, without unescaping.
            WebParser.getHtmlElement(source, "flashvars.config = escape(\"", "\"", ref tnaFlixConfigUrl);

            if (!DownloadProcessor.requestSource(tnaFlixConfigUrl,
                                                 mInfo.Proxy.ProxyUrl,
                                                 mInfo.Proxy.ProxyLogin,
                                                 mInfo.Proxy.ProxyPassword,
                                                 null, ref _cookies, ref xmlSource))
            {
                throw new ParsingException();
            }

            mInfo.Cookie.Cookies = _cookies;

            XmlDocument document = new XmlDocument();
            // LoadXml throws XmlException when the downloaded config is not well-formed XML.
            document.LoadXml(xmlSource);

            List<String> nodeList = new List<string>();
            // Only one name is requested, and the Count check below requires exactly one entry in
            // the hashtable filled for it.
            nodeList.Add("videoLink");

            Hashtable mediaInfoHash = new Hashtable();
            WebParser.parseXmlValues(document, nodeList, ref mediaInfoHash);

            String mediaUrl = String.Empty;

            if (mediaInfoHash.Count == 1)
            {
                // The Hashtable indexer returns null for an absent key. A null mediaUrl would fail
                // the IsNullOrEmpty check in the loop and the entry would be removed.
                mediaUrl = (String)mediaInfoHash["videoLink"];
            }
            else
            {
                // Throws a base Exception rather than ParsingException, so a caller that catches
                // only ParsingException does not catch this case.
                throw new Exception();
            }

            QualityInfo qInfo = new QualityInfo();
            qInfo.ContainetType = ContainerType.FLV;
            qInfo.QualityType = "Normal";
            qInfo.MediaUrl = mediaUrl;

            mInfo.QualityInfos.Add(qInfo);

            // Sizes the single entry with the cookies from the config request; an empty address is
            // removed and ends the loop.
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
