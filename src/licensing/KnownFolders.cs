/*
 * Maps a KnownFolder choice to a folder path using the .NET special folders. Only a path string is
 * built; no folder is created or checked for existence.
 */
using System;
using System.IO;

namespace velmenix.licensing
{
    public enum KnownFolder
    {
        Documents,
        Pictures,
        Downloads,
        AppDataRoaming,
        portable
    }

    public static class KnownFolders
    {
        /// <summary>The folder's path; portable is the folder this assembly runs from.</summary>
        public static string GetPath(KnownFolder folder)
        {
            switch (folder)
            {
                case KnownFolder.Documents: return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                case KnownFolder.Pictures: return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // Downloads has no Environment.SpecialFolder member, so its path is the user
                // profile joined with "Downloads".
                case KnownFolder.Downloads: return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                case KnownFolder.AppDataRoaming: return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Any value not listed, including portable, falls through to the directory of this
                // assembly's file.
                default: return Path.GetDirectoryName(typeof(KnownFolders).Assembly.Location);
            }
        }
    }
}
