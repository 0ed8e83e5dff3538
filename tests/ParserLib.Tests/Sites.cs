using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CommonLib;
using ParserLib;
using SiteStandIn;
using Xunit;

// The library's handlers share process-wide settings (the default proxy, Constants), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParserLib.Tests
{
    /// <summary>
    /// Runs the library as its caller does, against the site stand-in started in-process.
    /// </summary>
    internal static class Sites
    {
        private static readonly Dictionary<string, StandIn> standIns = new Dictionary<string, StandIn>();

        /// <summary>The repository folder (the one holding stubs/).</summary>
        public static readonly string Repo = findRepo();

        /// <summary>
        /// Parses the address through a stand-in serving stubs/sites, or the given folder under
        /// tests/ParserLib.Tests/.
        /// </summary>
        public static MediaInfo Parse(string url, string login = null, string password = null, string testRoot = null)
        {
            MediaInfo mInfo = Prepare(url, login, password, testRoot);
            HosterFactory.createHoster(url).parse(ref mInfo);
            return mInfo;
        }

        /// <summary>
        /// The MediaInfo that Parse hands to the handler, with both proxies pointing at the
        /// stand-in.
        /// </summary>
        public static MediaInfo Prepare(string url, string login = null, string password = null, string testRoot = null)
        {
            string root = testRoot == null
                ? Path.Combine(Repo, "stubs", "sites")
                : Path.Combine(Repo, "tests", "ParserLib.Tests", testRoot);
            StandIn standIn;
            lock (standIns)
                if (!standIns.TryGetValue(root, out standIn))
                    standIns[root] = standIn = StandIn.Start(root, 0);
            string proxy = "http://127.0.0.1:" + standIn.Port;
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            MediaInfo mInfo = new MediaInfo();
            mInfo.PageUrl = url;
            mInfo.Login.Login = login;
            mInfo.Login.Password = password;
            mInfo.Proxy.ProxyUrl = proxy;
            mInfo.Cookie = new CookieInfo();
            mInfo.Cookie.Cookies = new CookieContainer();
            mInfo.QualityInfos = new List<QualityInfo>();
            return mInfo;
        }

        /// <summary>
        /// Asserts the title and each stream, in order, as "quality container size link".
        /// </summary>
        public static void AssertStreams(MediaInfo mInfo, string title, params string[] streams)
        {
            Assert.Equal(title, mInfo.Title);
            List<string> actual = new List<string>();
            foreach (QualityInfo q in mInfo.QualityInfos)
                actual.Add(q.QualityType + " " + q.ContainetType + " " + q.FileSize + " " + q.MediaUrl);
            Assert.Equal(streams, actual.ToArray());
        }

        private static string findRepo()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "sites")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
