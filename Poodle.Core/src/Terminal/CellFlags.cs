/*
 * Terminal cell attributes as single-bit flags combinable with bitwise OR; the eleven flags use
 * bits 0 to 10 of a ushort.
 */
namespace Poodle.Core.Terminal;

[Flags]
public enum CellFlags : ushort
{
    None = 0,
    Bold = 1,
    Dim = 2,
    Italic = 4,
    Underline = 8,
    Blink = 16,
    Inverse = 32,
    Hidden = 64,
    Strike = 128,
    Wide = 256,
    WideTail = 512,
    DoubleUnderline = 1024
}
