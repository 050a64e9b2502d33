using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VelroRo.PixelBridge.Host;

/// <summary>
/// Finds the game's visible top-level window on Windows (user32). Any other OS has no game window.
/// </summary>
public sealed class GameWindowLocator : IGameWindowLocator
{
    private static readonly string[] GameProcesses = ["Wow", "WowClassic", "Wow-64"];

    private readonly Func<IEnumerable<string>> _extraNames;

    /// <param name="extraNames">More executable names, with or without ".exe", read on every search.</param>
    public GameWindowLocator(Func<IEnumerable<string>> extraNames)
    {
        _extraNames = extraNames;
    }

    public GameWindow? Find()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var names = GameProcesses
            .Concat(_extraNames().Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var games = new Dictionary<int, string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (names.Contains(process.ProcessName))
                {
                    games[process.Id] = process.ProcessName;
                }
            }
        }

        GameWindow? found = null;
        if (games.Count > 0)
        {
            EnumWindows((handle, _) =>
            {
                GetWindowThreadProcessId(handle, out var pid);
                if (IsWindowVisible(handle) && GetWindow(handle, GwOwner) == 0 && games.TryGetValue((int)pid, out var name))
                {
                    found = Read(handle, (int)pid, name);
                }

                return found is null;
            }, 0);
        }

        return found;
    }

    public GameWindow? Refresh(GameWindow window)
    {
        if (!OperatingSystem.IsWindows() || !IsWindow(window.Handle))
        {
            return null;
        }

        // A handle can be reused by another process once the game's window is gone.
        GetWindowThreadProcessId(window.Handle, out var pid);
        return pid == window.ProcessId ? Read(window.Handle, window.ProcessId, window.ProcessName) : null;
    }

    private static GameWindow? Read(nint handle, int processId, string processName)
    {
        var title = new StringBuilder(256);
        var className = new StringBuilder(256);
        GetWindowText(handle, title, title.Capacity);
        GetClassName(handle, className, className.Capacity);
        if (!GetClientRect(handle, out var client))
        {
            return null;
        }

        var origin = new Point();
        ClientToScreen(handle, ref origin);
        return new GameWindow(handle, processId, processName, title.ToString(), className.ToString(),
            origin.X, origin.Y, client.Right - client.Left, client.Bottom - client.Top, IsIconic(handle));
    }

    private const uint GwOwner = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X, Y;
    }

    private delegate bool EnumWindowsProc(nint handle, nint param);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint handle, uint command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint handle, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint handle, ref Point point);
}
