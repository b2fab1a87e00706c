using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BriveTor.App;

/// <summary>The game's PlayerPrefs in the registry, under HKCU\Software\&lt;company&gt;\&lt;product&gt;.</summary>
internal static class GamePrefs
{
    private static readonly string KeyPath = @"Software\" + GameLog.Company + @"\" + GameLog.Product;

    public static GameSettings Load()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // With no key yet, every name reads as absent. Text comes back as the engine's bytes and
        // numbers as DWORDs. Numbers become invariant-culture text so reading them back does not
        // depend on the user's locale. Any other value kind reads as absent.
        return GameSettings.Read(name => key?.GetValue(UnityPrefs.ValueName(name)) switch
        {
            byte[] text => UnityPrefs.DecodeString(text),
            int number => number.ToString(CultureInfo.InvariantCulture),
            _ => null,
        });
    }

    /// <summary>Writes text as the engine's NUL-ended bytes and numbers as DWORDs.</summary>
    public static void Write(IReadOnlyList<PrefWrite> writes)
    {
        // Returning here means a save with no changes never creates the key.
        if (writes.Count == 0)
            return;
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        foreach (var write in writes)
        {
            // A write with a number becomes a DWORD. Otherwise it is text, and null text is stored
            // as an empty string.
            if (write.Number is { } number)
                key.SetValue(UnityPrefs.ValueName(write.Key), number, RegistryValueKind.DWord);
            else
                key.SetValue(UnityPrefs.ValueName(write.Key), UnityPrefs.EncodeString(write.Text ?? ""), RegistryValueKind.Binary);
        }
    }
}

/// <summary>The primary display's modes.</summary>
internal static class Monitors
{
    /// <summary>The sizes to offer and the desktop size; where user32 is not there, the desktop alone.</summary>
    public static (IReadOnlyList<DisplaySize> Sizes, DisplaySize Desktop) Primary()
    {
        var bounds = Screen.PrimaryScreen!.Bounds;
        var desktop = new DisplaySize(bounds.Width, bounds.Height);
        var modes = new List<DisplaySize>();
        try
        {
            // Size must hold the struct's own size before the call, because Windows reads it to
            // tell which DEVMODE layout it was given.
            var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            // Mode indexes count up from 0 until the call returns false. Sizes repeat for each
            // colour depth and refresh rate, and Offered receives them as they come.
            for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++)
                modes.Add(new DisplaySize(mode.Width, mode.Height));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not Windows: the desktop is the one size known.
        }
        return (DisplaySize.Offered(modes, desktop), desktop);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? device, int mode, ref DevMode devMode);

    /// <summary>
    /// Field order and widths must match DEVMODEW exactly, or Width and Height are read from the
    /// wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        /// <summary>
        /// PositionX through DisplayFixedOutput are the display side of DEVMODE's printer/display
        /// union and fill the same 16 bytes.
        /// </summary>
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, Width, Height, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
}
