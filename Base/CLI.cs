using System;
using System.Linq;

namespace Base;

public class CLI
{
    /// <summary>
    /// Reads the value of the Name=Value argument with the given name; the default value when no
    /// argument has that name.
    /// </summary>
    public static void Read(string[] args, string name, out string value, string defaultValue)
    {
        string prefix = name + "=";
        value = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length) ?? defaultValue;
    }
}
