/*
 * Builds two application folder paths by joining a fixed resource-string subfolder name onto the
 * user's Personal folder and onto the shared Common Program Files folder.
 */
using System;
using System.IO;
using System.Runtime.Versioning;

static class AppDataPaths
{
    public static string GetUserDataDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), ResourceStrings.byg(-1339225353));
    }
    public static string GetCommonProgramFilesDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles), ResourceStrings.byg(-1339225369));
    }
}
