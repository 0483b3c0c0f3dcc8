using System.IO;

namespace IAVT_Mod_Tools
{
    /// <summary>
    /// Ext
    /// </summary>
    public static class Ext
    {
        /// <summary>
        /// Empties the folder: its files and sub-folders are deleted, the folder itself stays.
        /// </summary>
        public static void Clean(this DirectoryInfo directory)
        {
            foreach (FileInfo file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }
    }
}
