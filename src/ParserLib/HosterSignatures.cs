namespace ParserLib
{
    /// <summary>
    /// The site keys HosterFactory matches a page address against, in the order of its switch:
    /// the first key contained in the address wins.
    /// </summary>
    internal static class HosterSignatures
    {
        public static readonly string[] Signatures =
        {
            "youtube.com",
            "facebook.com",
            "vk.com",
            "rutube.ru",
            "xnxx.com",
            "redtube.com",
            "metacafe.com",
            "photobucket.com",
            "tube8.com",
            "xhamster.com",
            "xvideos.com",
            "youjizz.com",
            "pornhub.com",
            "tnaflix.com",
            "vimeo.com",
            "youporn.com",
            "dailymotion.com",
            "nicovideo.jp",
            "pideo.net",
            "fc2.com",
            "veoh.com",
            "pandora.tv",
            "myvideo.de",
            "hulu.com",
            "himado.in",
            "anitube.se",
            "animeplus.tv",
            "mgoon.com",
            "tudou.com",
            "tagstory.com",
            "watchme.tv",
            "peevee.tv",
        };
    }
}
