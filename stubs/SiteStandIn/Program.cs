// The site stand-in as a program: a stand-in for the video sites, for trying the example by hand.
using System;
using System.Threading;

namespace SiteStandIn
{
    internal static class Program
    {
        /// <summary>Serves &lt;root&gt; as a proxy on 127.0.0.1:&lt;port&gt; until killed.</summary>
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SiteStandIn <root> <port>");
                return 2;
            }
            using (StandIn standIn = StandIn.Start(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Site stand-in: serving " + args[0] + " as a proxy on http://127.0.0.1:" + standIn.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
