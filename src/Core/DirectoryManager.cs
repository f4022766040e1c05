namespace ToneBurst.Core;

/// <summary>
/// Manages the toneburst directory structure.
/// </summary>
public class DirectoryManager
{
    /// <summary>Application base directory.</summary>
    public string BaseDir { get; }

    /// <summary>IMG subdirectory — output images go here.</summary>
    public string ImgDir { get; }

    /// <summary>DUT subdirectory — input recordings from the recording device go here.</summary>
    public string DutDir { get; }

    /// <summary>GEN subdirectory — generated test WAV files go here.</summary>
    public string GenDir { get; }

    /// <param name="baseDir">
    /// Base directory where IMG/DUT/GEN subdirectories are created.
    /// If null, defaults to the application's base directory.
    /// </param>
    public DirectoryManager(string? baseDir = null)
    {
        // With a null argument, paths are rooted next to the executable.
        BaseDir = baseDir ?? GetApplicationDirectory();
        ImgDir = Path.Combine(BaseDir, "IMG");
        DutDir = Path.Combine(BaseDir, "DUT");
        GenDir = Path.Combine(BaseDir, "GEN");
    }

    /// <summary>
    /// Ensures IMG, DUT, and GEN subdirectories exist.
    /// Returns list of directories that were created.
    /// </summary>
    public List<string> EnsureDirectories()
    {
        var created = new List<string>();
        // Only directories this call actually created are reported. Existing ones are left as they
        // are.
        foreach (var dir in new[] { ImgDir, DutDir, GenDir })
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                created.Add(dir);
            }
        }
        return created;
    }

    /// <summary>
    /// Resolves an input path. Checks DUT subdirectory first (if path is relative
    /// and doesn't contain separators), otherwise treats as a normal path.
    /// </summary>
    public string ResolveInputPath(string path)
    {
        // The DUT folder is tried only for a bare file name. Anything with a separator, or a file
        // not found in DUT, is resolved against the current directory.
        if (!Path.IsPathRooted(path) &&
            !path.Contains(Path.DirectorySeparatorChar) &&
            !path.Contains(Path.AltDirectorySeparatorChar))
        {
            var dutPath = Path.Combine(DutDir, path);
            if (File.Exists(dutPath))
                return dutPath;
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Generates an output path in the appropriate subdirectory.
    /// </summary>
    public string GetOutputPath(string baseName, string extension, OutputMode mode)
    {
        // Modes other than Generate and Image write to the base directory.
        string dir = mode switch
        {
            OutputMode.Generate => GenDir,
            OutputMode.Image => ImgDir,
            _ => BaseDir,
        };
        return Path.Combine(dir, baseName + extension);
    }

    private static string GetApplicationDirectory()
    {
        var exeDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(exeDir))
            return exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Environment.CurrentDirectory;
    }
}
