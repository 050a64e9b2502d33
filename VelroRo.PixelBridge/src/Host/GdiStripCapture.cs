using System.Runtime.InteropServices;

namespace VelroRo.PixelBridge.Host;

/// <summary>
/// Copies the top-left corner of the game's client area with GDI on Windows: from the screen, or by
/// asking the window to draw itself. Any other OS captures nothing.
/// </summary>
public sealed class GdiStripCapture : IStripCapture
{
    public BgraImage? Capture(GameWindow window, int width, int height, CaptureMethod method)
    {
        if (!OperatingSystem.IsWindows() || width <= 0 || height <= 0)
        {
            return null;
        }

        if (method != CaptureMethod.Window && !window.IsMinimized)
        {
            var screen = GetDC(0);
            try
            {
                var image = Copy(screen, window.ClientX, window.ClientY, width, height);
                if (image is not null || method == CaptureMethod.Screen)
                {
                    return image;
                }
            }
            finally
            {
                ReleaseDC(0, screen);
            }
        }

        return method == CaptureMethod.Screen ? null : FromWindow(window, width, height);
    }

    /// <summary>The window draws its whole client area into a bitmap, and the corner is copied from there.</summary>
    private static BgraImage? FromWindow(GameWindow window, int width, int height)
    {
        var windowDc = GetDC(window.Handle);
        var memory = CreateCompatibleDC(windowDc);
        var bitmap = CreateCompatibleBitmap(windowDc, Math.Max(width, window.ClientWidth), Math.Max(height, window.ClientHeight));
        var old = SelectObject(memory, bitmap);
        try
        {
            return PrintWindow(window.Handle, memory, PwClientOnly | PwRenderFullContent)
                ? Copy(memory, 0, 0, width, height)
                : null;
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(window.Handle, windowDc);
        }
    }

    /// <summary>Copies a rectangle of a device context into a top-down 32-bit image.</summary>
    private static BgraImage? Copy(nint source, int x, int y, int width, int height)
    {
        var memory = CreateCompatibleDC(source);
        var bitmap = CreateCompatibleBitmap(source, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, source, x, y, SrcCopy | CaptureBlt))
            {
                return null;
            }

            // The bitmap must not be selected into a DC while GetDIBits reads it.
            SelectObject(memory, old);
            old = 0;
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            var image = new BgraImage(width, height);
            return GetDIBits(memory, bitmap, 0, (uint)height, image.Pixels, ref header, 0) == height ? image : null;
        }
        finally
        {
            if (old != 0)
            {
                SelectObject(memory, old);
            }

            DeleteObject(bitmap);
            DeleteDC(memory);
        }
    }

    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint PwClientOnly = 1;
    private const uint PwRenderFullContent = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint handle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint handle, nint dc);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint handle, nint dc, uint flags);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint startScan, uint lines, byte[] bits, ref BitmapInfoHeader header, uint usage);
}
