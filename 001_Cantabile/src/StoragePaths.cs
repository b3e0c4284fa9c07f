/*
 * Builds two storage folder paths by joining a system special folder with a subfolder name from
 * the string table; nothing is created on disk.
 */
using System;
using System.IO;

internal static class StoragePaths
{
    public static string GetUserDataPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable2.cca(-1952065045));
    }
    public static string GetSharedDataPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), StringTable2.cca(-1952146039));
    }
}
