using System;
using System.IO;

namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// File access for files that other programs may hold open (the debug file, installers): reads
    /// share the file for reading, writing and deleting.
    /// </summary>
    public static class FileUtilities
    {
        #region Public Methods
        public static void Delete(string FileName)
        {
            File.Delete(FileName);
        }

        public static FileStream OpenRead(string FileName)
        {
            return new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public static string ReadAllText(string FileName)
        {
            using (StreamReader theReader = new StreamReader(OpenRead(FileName)))
            {
                return theReader.ReadToEnd();
            }
        }
        #endregion
    }
}
