/*
 * Exception that carries only a caller-supplied message, passed unchanged to Exception.
 */
using System;

namespace ParserLib.VideoHosts.Lansator.YouTube
{
	public class AudioExtractionException : Exception
	{
		public AudioExtractionException(string message)
			: base(message)
		{
		}
	}
}
