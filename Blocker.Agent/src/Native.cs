using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Blocker.Agent;

/// <summary>The Windows calls the agent makes.</summary>
internal static class Native
{
    /// <summary>A window's rectangle in screen pixels.</summary>
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    /// <summary>Gives a layered window its opacity (flags 2: by alpha); until then it is not shown.</summary>
    [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    /// <summary>Affinity 0x11 keeps a window out of screen shots (Windows 10 2004 and later).</summary>
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);

    public static string ClassName(nint hwnd)
    {
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string Title(nint hwnd)
    {
        var sb = new StringBuilder(512);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>The name of the window's program in lower case and without ".exe", such as
    /// "telegram"; empty when it cannot be read.</summary>
    public static string ProcessName(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName.ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>Presses and releases Escape, which goes to the window in front.</summary>
    public static void PressEscape()
    {
        const byte Escape = 0x1B;
        const uint KeyUp = 2;
        keybd_event(Escape, 0, 0, 0);
        keybd_event(Escape, 0, KeyUp, 0);
    }
}
