/*
 * Checks that Code128.Encode returns one width string of four concatenated digit groups for a
 * single character, the last group having seven digits.
 */
using Xunit;

namespace CalraRa.Tests
{
    public class Code128Tests
    {
        [Fact]
        public void EncodesStartCharacterCheckAndStop()
        {
            Assert.Equal("211214" + "111323" + "131123" + "2331112", Code128.Encode("A"));
        }
    }
}
