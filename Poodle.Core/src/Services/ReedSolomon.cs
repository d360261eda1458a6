/*
 * Computes Reed-Solomon check bytes: the static constructor fills the exponent and logarithm
 * tables, Multiply uses them, and Encode divides the data by the Generator polynomial and returns
 * the remainder.
 */
namespace Poodle.Core.Services;

internal static class ReedSolomon
{
    private static readonly byte[] Exp = new byte[512];
    private static readonly byte[] Log = new byte[256];

    static ReedSolomon()
    {
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            Exp[i] = (byte)x;
            Log[x] = (byte)i;
            x <<= 1;
            if (x >= 256) x ^= 0x11D;
        }
        // Repeating the first 255 entries lets Multiply index Exp[Log[a] + Log[b]] with no modulo;
        // the largest sum, 254 + 254 = 508, stays below 512.
        for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
    }

    private static byte Multiply(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

    public static byte[] Encode(byte[] data, int ecCount)
    {
        var generator = Generator(ecCount);
        var result = new byte[ecCount];
        for (int i = 0; i < data.Length; i++)
        {
            // Each byte shifts the remainder left and folds in the generator scaled by the byte
            // leaving the front.
            byte factor = (byte)(data[i] ^ result[0]);
            Array.Copy(result, 1, result, 0, ecCount - 1);
            result[ecCount - 1] = 0;
            for (int j = 0; j < ecCount; j++) result[j] ^= Multiply(generator[j], factor);
        }
        return result;
    }

    private static byte[] Generator(int count)
    {
        var poly = new byte[count];
        // count must be at least 1, or this indexes poly[-1].
        poly[count - 1] = 1;
        byte root = 1;
        for (int i = 0; i < count; i++)
        {
            for (int j = 0; j < count; j++)
            {
                poly[j] = Multiply(poly[j], root);
                if (j + 1 < count) poly[j] ^= poly[j + 1];
            }
            root = Exp[Log[root] + 1];
        }
        return poly;
    }
}
