/*
 * Asks the Desktop Window Manager to draw a WPF window's title bar in dark mode and, on Windows 11
 * builds, also sets its caption and text colours; it needs the native window handle to exist
 * already.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AlbeRio.Launcher;

internal static class NativeTitleBar
{
    private const int UseImmersiveDarkMode = 20;
    private const int CaptionColor = 35;
    private const int TextColor = 36;

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(
        nint handle,
        int attribute,
        ref int value,
        int size);

    public static void Apply(Window window)
    {
        // High-contrast mode keeps the system's own title bar colours untouched.
        if (SystemParameters.HighContrast)
        {
            return;
        }

        var handle = new WindowInteropHelper(window).Handle;
        var dark = 1;
        _ = DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));

        // Caption and text colour attributes are only honoured from build 22000, so older systems
        // stop after dark mode.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }

        var caption = 0x1C1917;
        var text = 0xF5F3F2;
        _ = DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
        _ = DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
    }
}
