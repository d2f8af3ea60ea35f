using System.Runtime.InteropServices;

namespace SoldaLio.Launcher.Services;

/// <summary>
/// Display modes from user32. Where user32 is absent the current size is 1920x1080, the
/// LauncherSettings defaults, and the mode list holds just that.
/// </summary>
public static class DisplayHelper
{
    private const int CurrentSettings = -1;

    public static IReadOnlyList<string> DetectFullscreenResolutions()
    {
        var modes = new SortedSet<(int Width, int Height)>();
        var mode = NewDevMode();
        try
        {
            for (var index = 0; EnumDisplaySettings(null, index, ref mode); index++)
            {
                if (mode.PelsWidth >= 800 && mode.PelsHeight >= 600)
                {
                    modes.Add((mode.PelsWidth, mode.PelsHeight));
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        if (modes.Count == 0)
        {
            modes.Add(DetectCurrentDisplayResolution());
        }
        return modes.Select(size => $"{size.Width}x{size.Height}").ToList();
    }

    public static (int Width, int Height) DetectCurrentDisplayResolution()
    {
        var mode = NewDevMode();
        try
        {
            if (EnumDisplaySettings(null, CurrentSettings, ref mode) && mode.PelsWidth > 0 && mode.PelsHeight > 0)
            {
                return (mode.PelsWidth, mode.PelsHeight);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return GetPrimaryScreenSize();
    }

    public static (int Width, int Height) GetPrimaryScreenSize()
    {
        try
        {
            int width = GetSystemMetrics(0), height = GetSystemMetrics(1);
            if (width > 0 && height > 0)
            {
                return (width, height);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return (1920, 1080);
    }

    private static DevMode NewDevMode() => new() { Size = (short)Marshal.SizeOf<DevMode>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNumber, ref DevMode mode);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>DEVMODEW, as EnumDisplaySettingsW fills it for a display.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}
