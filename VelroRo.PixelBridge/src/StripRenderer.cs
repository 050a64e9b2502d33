using System;

namespace VelroRo.PixelBridge;

/// <summary>Paints the clock row and the symbol cells into an image.</summary>
public static class StripRenderer
{
    /// <summary>
    /// Renders the clock row plus one row per started 64-cell block, the same grid <see cref="StripEncoder.Encode"/>
    /// produced. The strip's width is <c>64 x pitch</c> and its height <c>rows x pitch</c>.
    /// With <paramref name="antialias"/>, each pixel is the coverage-weighted mean of the cells it overlaps,
    /// blended with the existing pixel for the part no cell covers.
    /// </summary>
    public static void Render(BgraImage image, int[] cells, double pitch, int originX = 0, int originY = 0, bool antialias = false)
    {
        // The grid is one clock row plus ceil(cells / 64) symbol rows, the same count the decoder
        // derives. An empty cell array gives the clock row alone.
        var rows = 1 + (cells.Length + StripFormat.Columns - 1) / StripFormat.Columns;

        var widthPx = StripFormat.Columns * pitch;
        var heightPx = rows * pitch;

        for (var y = originY; y < Math.Min(image.Height, originY + (int)Math.Ceiling(heightPx)); y++)
        {
            for (var x = originX; x < Math.Min(image.Width, originX + (int)Math.Ceiling(widthPx)); x++)
            {
                var sx = x - originX;
                var sy = y - originY;
                if (!antialias)
                {
                    // A pixel takes the colour of the cell containing its centre, which also
                    // handles fractional pitches.
                    var column = (int)((sx + 0.5) / pitch);
                    var row = (int)((sy + 0.5) / pitch);
                    // The rounded-up bounds can reach a pixel whose centre lies past the last
                    // column or row. Such pixels keep their colour.
                    if (column < StripFormat.Columns && row < rows)
                    {
                        var (r, g, b) = CellColor(cells, column, row);
                        image.Set(x, y, r, g, b);
                    }

                    continue;
                }

                var (br, bg, bb) = image.Get(x, y);
                double ar = 0, ag = 0, ab = 0, coverage = 0;
                // This visits every cell the pixel's unit square touches, at most two per axis
                // when the pitch is at least 1.
                for (var row = (int)(sy / pitch); row <= (int)((sy + 1) / pitch) && row < rows; row++)
                {
                    var overlapY = Overlap(sy, sy + 1, row * pitch, (row + 1) * pitch);
                    for (var column = (int)(sx / pitch); column <= (int)((sx + 1) / pitch) && column < StripFormat.Columns; column++)
                    {
                        var k = overlapY * Overlap(sx, sx + 1, column * pitch, (column + 1) * pitch);
                        // Cells that only touch the pixel at a boundary contribute nothing.
                        if (k <= 0)
                        {
                            continue;
                        }

                        var (r, g, b) = CellColor(cells, column, row);
                        ar += r * k;
                        ag += g * k;
                        ab += b * k;
                        coverage += k;
                    }
                }

                // Coverage falls below 1 only where the pixel extends past the strip's right or
                // bottom edge, and that part keeps the existing colour. As a weighted mean, each
                // sum stays within 0..255.
                var blank = 1 - coverage;
                image.Set(x, y, (byte)Math.Round(ar + br * blank), (byte)Math.Round(ag + bg * blank), (byte)Math.Round(ab + bb * blank));
            }
        }
    }

    /// <summary>Length of the overlap of two intervals.</summary>
    private static double Overlap(double a0, double a1, double b0, double b1) =>
        Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0));

    /// <summary>
    /// Colour of a grid position: row 0 is the clock of alternating white and black cells,
    /// the rows below hold the symbols, black past the last one.
    /// </summary>
    private static (byte R, byte G, byte B) CellColor(int[] cells, int column, int row)
    {
        if (row == 0)
        {
            // Column 0 is white, the corner cell the decoder searches for, and column 63 is black.
            return column % 2 == 0 ? ((byte)255, (byte)255, (byte)255) : ((byte)0, (byte)0, (byte)0);
        }

        var index = (row - 1) * StripFormat.Columns + column;
        if (index >= cells.Length)
        {
            return ((byte)0, (byte)0, (byte)0);
        }

        return StripFormat.SymbolColor(cells[index]);
    }
}
