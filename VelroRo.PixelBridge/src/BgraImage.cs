namespace VelroRo.PixelBridge;

/// <summary>
/// A width × height × 4 BGRA surface. Deliberately minimal: pixel access,
/// fill and crop.
/// </summary>
public sealed class BgraImage
{
    public BgraImage(int width, int height)
        : this(width, height, width * 4, new byte[width * height * 4])
    {
    }

    public BgraImage(int width, int height, int stride, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        // Only the buffer length is checked against stride × height, so a buffer with extra bytes
        // is accepted and the extra bytes are never addressed.
        if (pixels.Length < stride * height)
        {
            throw new ArgumentException("Pixel buffer is smaller than stride × height.", nameof(pixels));
        }

        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; }

    /// <summary>RGB at (x, y). Alpha is ignored.</summary>
    public (byte R, byte G, byte B) Get(int x, int y)
    {
        // Rows advance by Stride, not Width × 4, so padded rows work; with Stride 4096, (10, 2)
        // starts at 8232.
        int offset = (y * Stride) + (x * 4);
        // Bytes are stored B, G, R, A, so red sits at offset + 2.
        return (Pixels[offset + 2], Pixels[offset + 1], Pixels[offset]);
    }

    /// <summary>
    /// Brightness (0..255 unweighted mean of R, G and B) at (x, y).
    /// </summary>
    public int Brightness(int x, int y)
    {
        (byte r, byte g, byte b) = Get(x, y);
        // Integer division truncates, so (255 + 0 + 1) / 3 gives 85.
        return (r + g + b) / 3;
    }

    public void Set(int x, int y, byte r, byte g, byte b)
    {
        int offset = (y * Stride) + (x * 4);
        Pixels[offset] = b;
        Pixels[offset + 1] = g;
        Pixels[offset + 2] = r;
        Pixels[offset + 3] = 255;
    }

    public void Fill(byte r, byte g, byte b)
    {
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                Set(x, y, r, g, b);
            }
        }
    }

    /// <summary>Return a new tightly-packed (stride = width × 4) crop; clamps width and height to bounds.</summary>
    public BgraImage Crop(int x, int y, int width, int height)
    {
        // Clamping keeps each row copy inside the source; with Width 100, x 90 and width 20, only
        // 10 columns are copied.
        width = Math.Max(0, Math.Min(width, Width - x));
        height = Math.Max(0, Math.Min(height, Height - y));
        var result = new BgraImage(width, height);

        for (int row = 0; row < height; row++)
        {
            // Source rows step by this image's Stride, while the destination rows are tightly
            // packed.
            Buffer.BlockCopy(Pixels, ((y + row) * Stride) + (x * 4), result.Pixels, row * result.Stride, width * 4);
        }

        return result;
    }
}
