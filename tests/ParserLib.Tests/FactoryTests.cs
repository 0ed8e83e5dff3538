/*
 * Checks how the hoster factory refuses input and picks a hoster, and that a supported site whose
 * page cannot be read ends in a parsing failure.
 */
using CommonLib;
using Xunit;

namespace ParserLib.Tests
{
    public class FactoryTests
    {
        [Fact]
        public void EmptyAddressAndUnknownSiteAreRefused()
        {
            // An empty address and a well-formed address of no known site fail with different
            // exceptions.
            Assert.Throws<InputArgumentException>(() => HosterFactory.createHoster(""));
            Assert.Throws<HostNotSupportedException>(() => HosterFactory.createHoster("http://example.org/video/1"));
        }

        [Fact]
        public void FirstMatchingKeyWins()
        {
            // youtube.com comes before vk.com in the signatures, wherever each stands in the address.
            Assert.Equal("YouTubeImpl",
                HosterFactory.createHoster("http://vk.com/away.php?to=http://youtube.com/watch?v=x").GetType().Name);
        }

        [Fact]
        public void UnreadablePageGivesParsingException()
        {
            Assert.Throws<ParsingException>(() => Sites.Parse("http://www.dailymotion.com/video/missing"));
        }
    }
}
