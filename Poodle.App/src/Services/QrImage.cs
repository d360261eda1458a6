using System.Windows.Media;
using System.Windows.Media.Imaging;
using Poodle.Core.Services;

namespace Poodle.App.Services;

/// <summary>Draws a <see cref="QrCode"/> as an image a phone camera can read off the screen.</summary>
public static class QrImage
{
    /// <summary>Cameras need a light border of four modules around the code to find it.</summary>
    private const int QuietZone = 4;

    /// <summary>
    /// Each module is <paramref name="scale"/> pixels square. The image is frozen, so it can be
    /// built on any thread and bound from the UI.
    /// </summary>
    public static ImageSource Create(string text, int scale)
    {
        var code = QrCode.Encode(text)
            ?? throw new ArgumentException("The text is empty or too long for a QR code.", nameof(text));

        var side = (code.Size + QuietZone * 2) * scale;
        var pixels = new byte[side * side];
        // Light everywhere first; the dark modules are then painted over it.
        Array.Fill(pixels, (byte)0xFF);
        for (var row = 0; row < code.Size; row++)
        {
            for (var column = 0; column < code.Size; column++)
            {
                if (!code[row, column]) continue;
                var top = (row + QuietZone) * scale;
                var left = (column + QuietZone) * scale;
                for (var y = top; y < top + scale; y++)
                    Array.Fill(pixels, (byte)0, y * side + left, scale);
            }
        }

        var image = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, pixels, side);
        image.Freeze();
        return image;
    }
}
