using System.IO;
using Base;
using Xunit;

namespace Server.Tests;

public class DataFileTests
{
    /// <summary>
    /// The build copies src/Data beside the program, where DataBase.Init loads it; the save methods
    /// write src/Data, and what they write is the file loaded. The tracked files end as they were.
    /// </summary>
    [Fact]
    public void SaveUsersTableAndSaveKeywordsToFile_WriteTheFilesThatInitLoads()
    {
        string[] names = { "RegisteredUsers.txt", "Keywords_DE.txt" };
        byte[][] tracked = { File.ReadAllBytes(FileSystem.SourceDataDirRelative(names[0])), File.ReadAllBytes(FileSystem.SourceDataDirRelative(names[1])) };
        try
        {
            DataBase.SaveUsersTable();
            DataBase.LoadKeywordsFromFile();
            DataBase.SaveKeywordsToFile();
            foreach (string name in names)
                Assert.Equal(File.ReadAllBytes(FileSystem.DataDirRelative(name)), File.ReadAllBytes(FileSystem.SourceDataDirRelative(name)));
        }
        finally
        {
            for (int i = 0; i < names.Length; i++)
                File.WriteAllBytes(FileSystem.SourceDataDirRelative(names[i]), tracked[i]);
        }
    }
}
