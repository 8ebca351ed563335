using GalsaZa.FileSystem.Extensions;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class HelpersTests
    {
        [Theory]
        [InlineData(0L, "0 B")]
        [InlineData(1023L, "1023 B")]
        [InlineData(1536L, "2 KB")]
        [InlineData(-2048L, "-2 KB")]
        [InlineData(1610612736L, "1.5 GB")]
        public void FormatBytesUsesPowersOf1024(long length, string expected)
        {
            Assert.Equal(expected, length.FormatBytes());
        }

        [Theory]
        [InlineData("a/bb", 8, "a/bb")]
        [InlineData("a/bb/cc/ddd", 8, "\u2026/cc/ddd")]
        [InlineData("abcdefghij", 4, "\u2026ghij")]
        public void EllipsisAtStartCutsAtFirstSlashInTail(string path, int max, string expected)
        {
            Assert.Equal(expected, path.EllipsisAtStart(max, '/'));
        }
    }
}
