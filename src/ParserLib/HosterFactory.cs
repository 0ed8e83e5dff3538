/*
 * Turns a page address into the parser object for the site it belongs to. createHoster walks
 * HosterSignatures.Signatures in order, takes the first signature that occurs anywhere in the
 * address, and maps that string to a new IVideoHoster. The caller then calls parse on that object
 * to fill a MediaInfo. Two kinds of input are rejected with exceptions rather than a null result:
 * an empty address, and a site with no matching signature or no matching case.
 */
#region

using CommonLib;
using ParserLib.VideoHosts;

#endregion

namespace ParserLib
{
    public static class HosterFactory
    {
        /// <summary>
        /// Returns a fresh parser object on each call, so parsers keep no state between addresses.
        /// Callers must expect InputArgumentException for a null or empty url, and
        /// HostNotSupportedException when no site matches.
        /// </summary>
        public static IVideoHoster createHoster(string url)
        {
            if (string.IsNullOrEmpty(url))
                throw new InputArgumentException();
            IVideoHoster hoster = null;
            string key = null;
            // The match is a plain substring test and the loop stops at the first hit, so the
            // order of Signatures decides which case wins. The address does not need to start with
            // the signature; the signature only has to appear somewhere in it.
            foreach (string strKey in HosterSignatures.Signatures)
                if (url.Contains(strKey))
                {
                    key = strKey;
                    break;
                }

            // key stays null when no signature occurs in the url. That case is reported as an
            // unsupported host rather than falling into the switch.
            if (string.IsNullOrEmpty(key))
                throw new HostNotSupportedException();

            // Each case label must be spelled exactly as its entry in Signatures. A signature that
            // has no case here reaches default and throws, even though the loop above matched it.
            switch (key)
            {
                case "youtube.com":
                    hoster = new YouTubeImpl();
                    break;
                case "facebook.com":
                    hoster = new FacebookImpl();
                    break;
                case "vk.com":
                    hoster = new VkontakteImpl();
                    break;
                case "rutube.ru":
                    hoster = new RutubeImpl();
                    break;
                case "xnxx.com":
                    hoster = new XnxxImpl();
                    break;
                case "redtube.com":
                    hoster = new RedTubeImpl();
                    break;
                case "metacafe.com":
                    hoster = new MetacafeImpl();
                    break;
                case "photobucket.com":
                    hoster = new PhotobucketImpl();
                    break;
                case "tube8.com":
                    hoster = new Tube8();
                    break;
                case "xhamster.com":
                    hoster = new xHamster();
                    break;
                case "xvideos.com":
                    hoster = new xVideos();
                    break;
                case "youjizz.com":
                    hoster = new YouJizz();
                    break;
                case "pornhub.com":
                    hoster = new PornhubImpl();
                    break;
                case "tnaflix.com":
                    hoster = new TnaFlixImpl();
                    break;
                case "vimeo.com":
                    hoster = new VimeoImpl();
                    break;
                case "youporn.com":
                    hoster = new YoupornImpl();
                    break;
                case "dailymotion.com":
                    hoster = new DailymotionImpl();
                    break;
                case "nicovideo.jp":
                    hoster = new NicovideoImpl();
                    break;
                case "pideo.net":
                    hoster = new PideoImpl();
                    break;
                case "fc2.com":
                    hoster = new Fc2();
                    break;
                case "veoh.com":
                    hoster = new Veoh();
                    break;
                case "pandora.tv":
                    hoster = new Pandora();
                    break;
                case "myvideo.de":
                    hoster = new MyVideo();
                    break;
                case "hulu.com":
                    hoster = new Hulu();
                    break;
                case "himado.in":
                    hoster = new Himado();
                    break;
                case "anitube.se":
                    hoster = new Anitube();
                    break;
                case "animeplus.tv":
                    hoster = new Animeplus();
                    break;
                case "mgoon.com":
                    hoster = new Mgoon();
                    break;
                case "tudou.com":
                    hoster = new Tudou();
                    break;
                case "tagstory.com":
                    hoster = new TagStory();
                    break;
                case "watchme.tv":
                    hoster = new Watchme();
                    break;
                case "peevee.tv":
                    hoster = new Peevee();
                    break;
                // Every case either assigns hoster or throws, so the method never returns null.
                default:
                    throw new HostNotSupportedException();
            }

            return hoster;
        }
    }
}
