/*
 * Exception type carrying an optional message; it adds nothing else to the base Exception.
 */
using System;

namespace ParserLib.VideoHosts.Lansator.YouTube
{
    public class VideoNotAvailableException : Exception
    {
        public VideoNotAvailableException()
        {
        }

        public VideoNotAvailableException(string message) : base(message)
        {
        }
    }
}
