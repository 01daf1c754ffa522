/*
 * Fixes the size texts that UIHelpers.Utils produces: how many decimals a megabyte count keeps,
 * and which unit a byte count is written in.
 */
using UIHelpers;
using Xunit;

namespace Tests
{
    public class UtilsTests
    {
        [Fact]
        public void MegabyteTextsKeepFewerDecimalsAsTheSizeGrows()
        {
            // Under 10 MB the text has two decimals, from 10 MB to under 100 MB it has one, and
            // 1500 MB has none, with a thousands separator.
            Assert.Equal("0.50", Utils.GetMegabyteStringFromBytes(512 * 1024));
            Assert.Equal("9.99", Utils.GetMegabyteStringFromBytes((long)(9.99 * 1024 * 1024)));
            Assert.Equal("10.0", Utils.GetMegabyteStringFromBytes(10 * 1024 * 1024));
            Assert.Equal("99.9", Utils.GetMegabyteStringFromBytes((long)(99.9 * 1024 * 1024)));
            Assert.Equal("1,500", Utils.GetMegabyteStringFromBytes(1500L * 1024 * 1024));
        }

        [Fact]
        public void ByteSizesTakeTheLargestUnitBelow1024()
        {
            // 1023 is just below the 1024 step, so it stays in bytes.
            Assert.Equal("1023 bytes", Utils.FormatByteSize(1023));
            Assert.Equal("1.5 KB", Utils.FormatByteSize(1536));
            Assert.Equal("2 MB", Utils.FormatByteSize(2 * 1024 * 1024));
            // TB is the largest unit, so 2048 TB is written in TB even though it exceeds 1024.
            Assert.Equal("2048 TB", Utils.FormatByteSize(2048L * 1024 * 1024 * 1024 * 1024));
        }
    }
}
