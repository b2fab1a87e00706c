namespace BriveTor;

/// <summary>The execute bits of files, for the platforms that keep them.</summary>
public static class UnixModes
{
    private const UnixFileMode Execute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    /// <summary>
    /// Whether the file is a program by its first bytes: a Mach-O, universal or ELF header, or a
    /// script's "#!". The bit itself is not asked, since a build may come from where none is kept.
    /// </summary>
    public static bool LooksExecutable(string path)
    {
        var head = new byte[4];
        int read;
        using (var stream = File.OpenRead(path))
            read = stream.Read(head, 0, head.Length);

        if (read >= 2 && head[0] == '#' && head[1] == '!')
            return true;
        if (read < 4)
            return false;

        var magic = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
        return magic is 0xFEEDFACE or 0xFEEDFACF or 0xCEFAEDFE or 0xCFFAEDFE // Mach-O, either byte order
            or 0xCAFEBABE or 0xBEBAFECA // universal
            or 0x7F454C46; // ELF
    }

    /// <summary>Sets or clears the execute bits; does nothing on Windows.</summary>
    public static void Apply(string path, bool executable)
    {
        if (OperatingSystem.IsWindows())
            return;

        var mode = File.GetUnixFileMode(path);
        File.SetUnixFileMode(path, executable ? mode | Execute : mode & ~Execute);
    }
}
