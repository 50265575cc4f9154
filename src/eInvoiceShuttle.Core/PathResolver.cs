namespace eInvoiceShuttle.Core;

public static class PathResolver
{
    /// <summary>
    /// Resolve the full path of a binary by searching the OS PATH.
    /// Returns null if not found.
    /// </summary>
    public static string? GetFullPathFromPath(string binaryName)
    {
        // On Windows, allow "node" -> "node.exe" etc. On other OSes, no extensions.
        string[] exts = OperatingSystem.IsWindows()
            ? GetWindowsExtensions(binaryName)
            : new[] { string.Empty };

        // Get PATH
        var envPath = Environment.GetEnvironmentVariable("PATH");
        // The current directory is never searched.
        if (string.IsNullOrEmpty(envPath)) return null;

        foreach (var dir in envPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Directory order wins over extension order, so a node.cmd in an earlier PATH entry
            // beats a node.exe in a later one.
            foreach (var ext in exts)
            {
                // A rooted binaryName makes Path.Combine ignore dir.
                var candidate = Path.Combine(dir, binaryName + ext);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null; // not found
    }

    private static string[] GetWindowsExtensions(string binaryName)
    {
        // If caller already provided an extension, don’t append others
        if (!string.IsNullOrEmpty(Path.GetExtension(binaryName)))
            return new[] { string.Empty };

        // Respect PATHEXT on Windows (e.g., .COM;.EXE;.BAT;.CMD)
        var pathExt = Environment.GetEnvironmentVariable("PATHEXT");
        if (!string.IsNullOrEmpty(pathExt))
        {
            return pathExt.Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        // Sensible defaults
        return new[] { ".exe", ".cmd", ".bat" };
    }
}
