using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class QrCodeTests
{
    [Theory]
    // Level M holds 14 bytes in version 1 (21 modules) and 106 in version 6 (41 modules).
    [InlineData(14, 21)]
    [InlineData(15, 25)]
    [InlineData(100, 41)]
    public void TextGetsTheSizeOfTheSmallestVersionThatHoldsIt(int length, int size)
    {
        var code = QrCode.Encode("http://" + new string('a', length - 7));

        Assert.NotNull(code);
        Assert.Equal(size, code.Size);
        // Finder patterns sit in three corners: a dark ring, a light ring, a dark 3x3 centre,
        // and a light separator on the inner sides.
        foreach (var (top, left) in new[] { (0, 0), (0, size - 7), (size - 7, 0) })
        {
            for (var r = 0; r < 7; r++)
            for (var c = 0; c < 7; c++)
            {
                var ring = Math.Max(Math.Abs(r - 3), Math.Abs(c - 3));
                Assert.Equal(ring != 2, code[top + r, left + c]);
            }
        }
        for (var i = 0; i < 8; i++)
        {
            Assert.False(code[7, i]);
            Assert.False(code[i, size - 8]);
            Assert.False(code[size - 8, i]);
        }
    }

    [Fact]
    public void EmptyOrOverlongTextHasNoCode()
    {
        Assert.Null(QrCode.Encode(string.Empty));
        // Version 10 at level M holds 213 bytes.
        Assert.NotNull(QrCode.Encode(new string('a', 213)));
        Assert.Null(QrCode.Encode(new string('a', 214)));
    }
}
