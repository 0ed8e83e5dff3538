using System;
using WebProcessor;
using CommonLib;

namespace ParserLib.VideoHosts
{
    class RutubeImpl : IVideoHoster
    {
        #region IVideoHoster Members

        public void parse(ref MediaInfo mInfo)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
