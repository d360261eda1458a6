/*
 * Turns a string into a square grid of dark and light modules following the QR code layout. Encode
 * picks the smallest version whose data capacity fits the bytes. It then builds data and
 * Reed-Solomon error-correction codewords, draws the fixed patterns, fills the remaining modules
 * with codeword bits, and tries all eight masks, keeping the one with the lowest penalty. Every
 * drawing step shares two equal-sized grids: one holds module colours, and the other marks modules
 * owned by fixed patterns, which data placement and masking skip. The fixed patterns must be drawn
 * before data placement, because placement relies on those marks to find free modules.
 */
using System.Text;

namespace Poodle.Core.Services;

/// <summary>
/// A small QR code encoder: byte mode, error-correction level M, versions 1 to 10.
/// </summary>
public sealed class QrCode
{
    private readonly bool[,] _modules;
    /// <summary>
    /// Set to true by each fixed-pattern draw through Set; PlaceData and Mask leave these modules
    /// untouched.
    /// </summary>
    private readonly bool[,] _reserved;

    public int Size { get; }

    private QrCode(int size)
    {
        Size = size;
        _modules = new bool[size, size];
        _reserved = new bool[size, size];
    }

    /// <summary>True where the module is dark.</summary>
    public bool this[int row, int column] => _modules[row, column];

    /// <summary>
    /// Encodes the text as Latin-1 bytes. Returns null for empty text or for
    /// text too long to fit version 10.
    /// </summary>
    public static QrCode? Encode(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        byte[] data = Encoding.Latin1.GetBytes(text);
        int version = ChooseVersion(data.Length);
        if (version == 0)
        {
            return null;
        }

        byte[] codewords = BuildCodewords(data, version);
        // The side length grows by four per version, so version 1 is 21 modules wide and version
        // 10 is 57.
        QrCode code = new(17 + version * 4);
        code.DrawStructure(version);
        code.PlaceData(codewords);
        // ApplyBestMask leaves the chosen mask applied, and DrawFormat then writes the format bits
        // that name it.
        int mask = code.ApplyBestMask(version);
        code.DrawFormat(mask);
        return code;
    }

    /// <summary>
    /// Returns the first version whose capacity holds the 4-bit mode indicator, the length field
    /// and the data bits, or 0 when no version up to 10 does. For 14 bytes, version 1 needs 4 + 8 +
    /// 112 = 124 of its 128 bits and is chosen. For 17 bytes, 148 bits are needed, so version 2
    /// with 224 is chosen.
    /// </summary>
    private static int ChooseVersion(int byteCount)
    {
        for (int version = 1; version <= 10; version++)
        {
            // The byte count field widens from 8 to 16 bits at version 10, matching the width that
            // BuildCodewords writes.
            int countBits = version <= 9 ? 8 : 16;
            if (4 + countBits + byteCount * 8 <= Specs[version].DataCodewords * 8)
            {
                return version;
            }
        }

        return 0;
    }

    private static byte[] BuildCodewords(byte[] data, int version)
    {
        var spec = Specs[version];
        int capacityBits = spec.DataCodewords * 8;

        BitWriter bits = new(capacityBits);
        bits.Write(0b0100, 4);
        bits.Write(data.Length, version <= 9 ? 8 : 16);
        foreach (byte value in data)
        {
            bits.Write(value, 8);
        }

        // The terminator is up to four zero bits, fewer or none when the data already comes within
        // four bits of capacity.
        bits.Write(0, Math.Min(4, capacityBits - bits.Length));
        bits.Write(0, (8 - bits.Length % 8) % 8);
        // Remaining whole bytes alternate between the two pad values, starting with 0xEC.
        for (bool first = true; bits.Length < capacityBits; first = !first)
        {
            bits.Write(first ? 0xEC : 0x11, 8);
        }

        byte[] dataCodewords = bits.ToBytes();

        // Data codewords are cut into blocks in order, group 1 first, and each block gets its own
        // error-correction codewords. For version 8 that is two blocks of 38 then two of 39,
        // totalling the 154 data codewords.
        List<byte[]> dataBlocks = [];
        List<byte[]> ecBlocks = [];
        int offset = 0;
        int blockCount = spec.Group1Blocks + spec.Group2Blocks;
        for (int i = 0; i < blockCount; i++)
        {
            int length = i < spec.Group1Blocks ? spec.Group1Size : spec.Group2Size;
            byte[] block = dataCodewords[offset..(offset + length)];
            offset += length;
            dataBlocks.Add(block);
            ecBlocks.Add(ReedSolomon.Encode(block, spec.EcPerBlock));
        }

        List<byte> result = new(dataCodewords.Length + ecBlocks.Count * spec.EcPerBlock);
        int longest = Math.Max(spec.Group1Size, spec.Group2Size);
        // Interleaves by taking byte i from each block in turn. When i equals the shorter size,
        // only the longer group 2 blocks still have a byte, which the length check handles.
        for (int i = 0; i < longest; i++)
        {
            foreach (byte[] block in dataBlocks)
            {
                if (i < block.Length)
                {
                    result.Add(block[i]);
                }
            }
        }

        // Error-correction blocks all share one length, so they interleave without a length check,
        // after all data bytes.
        for (int i = 0; i < spec.EcPerBlock; i++)
        {
            foreach (byte[] block in ecBlocks)
            {
                result.Add(block[i]);
            }
        }

        return [.. result];
    }

    /// <summary>
    /// Order matters here. Alignment patterns go in before timing, so a centre on row or column 6,
    /// such as (6, 22) in version 7, is not skipped as already reserved. Format areas are reserved
    /// after timing and the dark module, so ReserveFormat leaves those modules as drawn.
    /// </summary>
    private void DrawStructure(int version)
    {
        DrawFinder(0, 0);
        DrawFinder(0, Size - 7);
        DrawFinder(Size - 7, 0);
        DrawAlignment(version);
        DrawTiming();
        // A single dark module beside the bottom-left finder, reserved so data never lands on it.
        Set(Size - 8, 8, true, true);
        ReserveFormat();
        if (version >= 7)
        {
            DrawVersion(version);
        }
    }

    private void DrawFinder(int row, int column)
    {
        for (int dr = -1; dr <= 7; dr++)
        {
            for (int dc = -1; dc <= 7; dc++)
            {
                int r = row + dr;
                int c = column + dc;
                if (r < 0 || r >= Size || c < 0 || c >= Size)
                {
                    continue;
                }

                // Each finder is a 7 by 7 square with a dark outer ring and a dark 3 by 3 core.
                // The extra ring at offsets -1 and 7 is a light separator, clipped where it would
                // fall off the grid.
                bool inside = dr is >= 0 and <= 6 && dc is >= 0 and <= 6;
                bool ring = dr is 0 or 6 || dc is 0 or 6;
                bool core = dr is >= 2 and <= 4 && dc is >= 2 and <= 4;
                Set(r, c, inside && (ring || core), true);
            }
        }
    }

    private void DrawAlignment(int version)
    {
        // Every pairing of the listed coordinates is a candidate centre. Pairings already reserved
        // are those overlapping a finder and are skipped, so version 2 gets only the pattern at
        // (18, 18).
        int[] centres = AlignmentCentres[version];
        foreach (int row in centres)
        {
            foreach (int column in centres)
            {
                if (_reserved[row, column])
                {
                    continue;
                }

                for (int dr = -2; dr <= 2; dr++)
                {
                    for (int dc = -2; dc <= 2; dc++)
                    {
                        bool edge = Math.Abs(dr) == 2 || Math.Abs(dc) == 2;
                        bool centre = dr == 0 && dc == 0;
                        Set(row + dr, column + dc, edge || centre, true);
                    }
                }
            }
        }
    }

    private void DrawTiming()
    {
        // Timing runs between the finders on row 6 and column 6, dark on even indices.
        for (int i = 8; i < Size - 8; i++)
        {
            bool dark = i % 2 == 0;
            Set(6, i, dark, true);
            Set(i, 6, dark, true);
        }
    }

    private void ReserveFormat()
    {
        // Reserves the format positions as light for now so PlaceData skips them. Positions
        // already reserved, such as the timing modules at (8, 6) and (6, 8) and the dark module,
        // keep their value.
        for (int i = 0; i < 9; i++)
        {
            if (!_reserved[8, i])
            {
                Set(8, i, false, true);
            }

            if (!_reserved[i, 8])
            {
                Set(i, 8, false, true);
            }
        }

        for (int i = 0; i < 8; i++)
        {
            if (!_reserved[8, Size - 1 - i])
            {
                Set(8, Size - 1 - i, false, true);
            }

            if (!_reserved[Size - 1 - i, 8])
            {
                Set(Size - 1 - i, 8, false, true);
            }
        }
    }

    private void DrawVersion(int version)
    {
        // The 18 version bits fill a 6 by 3 block above the bottom-left finder and its mirror left
        // of the top-right finder, three bits per row or column.
        int bits = VersionBits(version);
        for (int i = 0; i < 18; i++)
        {
            bool dark = Bit(bits, i);
            int near = i / 3;
            int far = Size - 11 + i % 3;
            Set(near, far, dark, true);
            Set(far, near, dark, true);
        }
    }

    /// <summary>
    /// Appends a 12-bit remainder to the 6-bit version, giving an 18-bit value. The remainder comes
    /// from shifting the version left twelve times and XORing in the divisor whenever bit 11 was
    /// set before the shift.
    /// </summary>
    private static int VersionBits(int version)
    {
        int remainder = version;
        for (int i = 0; i < 12; i++)
        {
            remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
        }

        return (version << 12) | remainder;
    }

    /// <summary>
    /// Builds a 15-bit word from the 3-bit mask number and a 10-bit remainder computed the same way
    /// as in VersionBits. It then XORs the word with a fixed pattern and writes two copies of it.
    /// </summary>
    private void DrawFormat(int mask)
    {
        // Level M is encoded as 00 in the two error-correction bits.
        int data = mask;
        int remainder = data;
        for (int i = 0; i < 10; i++)
        {
            remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
        }

        // Reversing puts the word's most significant bit at index 0, so the loops below index bits
        // in the order they are placed.
        int bits = Reverse15(((data << 10) | remainder) ^ 0x5412);

        // The first copy wraps the top-left finder along row 8 and then up column 8, jumping over
        // column 6 and row 6 where timing runs.
        for (int i = 0; i <= 5; i++)
        {
            Set(8, i, Bit(bits, i), true);
        }

        Set(8, 7, Bit(bits, 6), true);
        Set(8, 8, Bit(bits, 7), true);
        Set(7, 8, Bit(bits, 8), true);
        for (int i = 9; i < 15; i++)
        {
            Set(14 - i, 8, Bit(bits, i), true);
        }

        // The second copy is split: bits 0 to 6 run up column 8 from the bottom edge, and bits 7
        // to 14 run along row 8 to the right edge.
        for (int i = 0; i < 7; i++)
        {
            Set(Size - 1 - i, 8, Bit(bits, i), true);
        }

        for (int i = 7; i < 15; i++)
        {
            Set(8, Size - 15 + i, Bit(bits, i), true);
        }
    }

    private static bool Bit(int value, int index) => ((value >> index) & 1) == 1;

    private static int Reverse15(int value)
    {
        int reversed = 0;
        for (int i = 0; i < 15; i++)
        {
            reversed |= ((value >> i) & 1) << (14 - i);
        }

        return reversed;
    }

    /// <summary>
    /// Walks two-column strips from the right edge leftward, alternating upward and downward. In
    /// each row it fills the right column before the left and skips reserved modules. Bits are read
    /// most significant first, and free modules left after the last codeword stay light.
    /// </summary>
    private void PlaceData(byte[] codewords)
    {
        int bitIndex = 0;
        bool upward = true;
        for (int right = Size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds vertical timing, so the strip shifts one left there and continues
            // through columns 5 and 4 down to 1 and 0.
            if (right == 6)
            {
                right = 5;
            }

            for (int i = 0; i < Size; i++)
            {
                int row = upward ? Size - 1 - i : i;
                for (int j = 0; j < 2; j++)
                {
                    int column = right - j;
                    if (_reserved[row, column])
                    {
                        continue;
                    }

                    bool dark = bitIndex < codewords.Length * 8
                        && ((codewords[bitIndex / 8] >> (7 - bitIndex % 8)) & 1) == 1;
                    _modules[row, column] = dark;
                    bitIndex++;
                }
            }

            upward = !upward;
        }
    }

    /// <summary>
    /// Mask flips only non-reserved modules, so applying it twice restores the grid; that is how
    /// each trial is undone. Format bits are drawn before scoring, so they count toward each
    /// trial's penalty. Ties keep the lower mask number, since only a strictly lower penalty
    /// replaces the best.
    /// </summary>
    private int ApplyBestMask(int version)
    {
        int best = 0;
        int lowest = int.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            Mask(mask);
            DrawFormat(mask);
            int penalty = Penalty();
            if (penalty < lowest)
            {
                lowest = penalty;
                best = mask;
            }

            Mask(mask);
        }

        Mask(best);
        return best;
    }

    private void Mask(int mask)
    {
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                if (!_reserved[row, column] && Flips(mask, row, column))
                {
                    _modules[row, column] = !_modules[row, column];
                }
            }
        }
    }

    private static bool Flips(int mask, int row, int column) => mask switch
    {
        0 => (row + column) % 2 == 0,
        1 => row % 2 == 0,
        2 => column % 3 == 0,
        3 => (row + column) % 3 == 0,
        4 => (row / 2 + column / 3) % 2 == 0,
        5 => row * column % 2 + row * column % 3 == 0,
        6 => (row * column % 2 + row * column % 3) % 2 == 0,
        _ => ((row + column) % 2 + row * column % 3) % 2 == 0,
    };

    /// <summary>
    /// Sums four scores: same-colour runs of five or more in rows and columns, every 2 by 2
    /// same-colour square (overlaps each count), 40 per finder-like pattern, and 10 per step of the
    /// dark share away from half.
    /// </summary>
    private int Penalty()
    {
        int penalty = 0;
        for (int line = 0; line < Size; line++)
        {
            penalty += RunPenalty(line, true);
            penalty += RunPenalty(line, false);
        }

        for (int row = 0; row < Size - 1; row++)
        {
            for (int column = 0; column < Size - 1; column++)
            {
                bool colour = _modules[row, column];
                if (colour == _modules[row, column + 1]
                    && colour == _modules[row + 1, column]
                    && colour == _modules[row + 1, column + 1])
                {
                    penalty += 3;
                }
            }
        }

        penalty += 40 * FinderLikeCount();

        int dark = 0;
        foreach (bool module in _modules)
        {
            if (module)
            {
                dark++;
            }
        }

        int total = Size * Size;
        // Computes the ceiling of the dark share's distance from 50 percent in 5-percent units,
        // minus one. With 441 modules and 265 dark: |5300 - 4410| = 890, (890 + 440) / 441 = 3,
        // less one is 2, which adds 20.
        int steps = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
        penalty += steps * 10;
        return penalty;
    }

    private int RunPenalty(int line, bool horizontal)
    {
        int penalty = 0;
        // A run of five adds 3, and each module beyond adds one more. The check after the loop
        // scores a run that reaches the end of the line.
        int run = 1;
        for (int i = 1; i < Size; i++)
        {
            bool current = horizontal ? _modules[line, i] : _modules[i, line];
            bool previous = horizontal ? _modules[line, i - 1] : _modules[i - 1, line];
            if (current == previous)
            {
                run++;
            }
            else
            {
                if (run >= 5)
                {
                    penalty += run - 2;
                }

                run = 1;
            }
        }

        return run >= 5 ? penalty + run - 2 : penalty;
    }

    /// <summary>
    /// Counts, in both directions, every dark-light-dark-dark-dark-light-dark sequence that has
    /// four light modules on at least one side.
    /// </summary>
    private int FinderLikeCount()
    {
        ReadOnlySpan<bool> core = [true, false, true, true, true, false, true];
        int count = 0;
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                count += MatchesAt(row, column, core, true) ? 1 : 0;
                count += MatchesAt(row, column, core, false) ? 1 : 0;
            }
        }

        return count;
    }

    private bool MatchesAt(int row, int column, ReadOnlySpan<bool> core, bool horizontal)
    {
        // Sequences that would run past the edge are not matched.
        if ((horizontal ? column : row) + 7 > Size)
        {
            return false;
        }

        for (int i = 0; i < 7; i++)
        {
            if (At(row, column, i, horizontal) != core[i])
            {
                return false;
            }
        }

        return ClearRun(row, column, -4, horizontal) || ClearRun(row, column, 7, horizontal);
    }

    private bool At(int row, int column, int offset, bool horizontal) =>
        horizontal ? _modules[row, column + offset] : _modules[row + offset, column];

    /// <summary>
    /// Checks four modules starting at the given offset. Modules outside the grid count as light,
    /// so a pattern against the edge still matches.
    /// </summary>
    private bool ClearRun(int row, int column, int from, bool horizontal)
    {
        for (int i = 0; i < 4; i++)
        {
            int offset = from + i;
            int r = horizontal ? row : row + offset;
            int c = horizontal ? column + offset : column;
            if (r >= 0 && r < Size && c >= 0 && c < Size && _modules[r, c])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Positions outside the grid are ignored without error. The reserved flag is only ever set,
    /// never cleared.
    /// </summary>
    private void Set(int row, int column, bool dark, bool reserved)
    {
        if (row < 0 || row >= Size || column < 0 || column >= Size)
        {
            return;
        }

        _modules[row, column] = dark;
        if (reserved)
        {
            _reserved[row, column] = true;
        }
    }

    /// <summary>
    /// Indexed directly by version, with entry 0 unused. Data codewords equal each group's block
    /// count times its block size, summed over both groups.
    /// </summary>
    private static readonly (int DataCodewords, int EcPerBlock, int Group1Blocks, int Group1Size, int Group2Blocks, int Group2Size)[] Specs =
    [
        (0, 0, 0, 0, 0, 0),
        (16, 10, 1, 16, 0, 0),
        (28, 16, 1, 28, 0, 0),
        (44, 26, 1, 44, 0, 0),
        (64, 18, 2, 32, 0, 0),
        (86, 24, 2, 43, 0, 0),
        (108, 16, 4, 27, 0, 0),
        (124, 18, 4, 31, 0, 0),
        (154, 22, 2, 38, 2, 39),
        (182, 22, 3, 36, 2, 37),
        (216, 26, 4, 43, 1, 44),
    ];

    private static readonly int[][] AlignmentCentres =
    [
        [],
        [],
        [6, 18],
        [6, 22],
        [6, 26],
        [6, 30],
        [6, 34],
        [6, 22, 38],
        [6, 24, 42],
        [6, 26, 46],
        [6, 28, 50],
    ];

    /// <summary>
    /// Collects bits most significant first. ToBytes drops any trailing bits that do not fill a
    /// whole byte, which BuildCodewords avoids by padding to a byte boundary first.
    /// </summary>
    private sealed class BitWriter(int capacityBits)
    {
        private readonly List<bool> _bits = new(capacityBits);

        public int Length => _bits.Count;

        public void Write(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                _bits.Add(((value >> i) & 1) == 1);
            }
        }

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[_bits.Count / 8];
            for (int i = 0; i < bytes.Length * 8; i++)
            {
                if (_bits[i])
                {
                    bytes[i / 8] |= (byte)(1 << (7 - i % 8));
                }
            }

            return bytes;
        }
    }
}
