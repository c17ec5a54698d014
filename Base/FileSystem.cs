using System;
using System.IO;

namespace Base;

public class FileSystem
{
    /// <summary>
    /// The file in the Data folder beside the running program.
    /// </summary>
    public static string DataDirRelative(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, "Data", name);
    }
    /// <summary>
    /// The file in the source tree's Data folder (src/Data), which the build copies beside the
    /// program; it is looked for from the program's folder upward.
    /// </summary>
    public static string SourceDataDirRelative(string name)
    {
        for (DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            string sourceDataDir = Path.Combine(directory.FullName, "src", "Data");
            if (Directory.Exists(sourceDataDir))
                return Path.Combine(sourceDataDir, name);
        }
        throw new DirectoryNotFoundException($"No src/Data folder above {AppContext.BaseDirectory}.");
    }
}
