/*
 * Extracts a zip archive entry by entry into a target folder and refuses any entry whose resolved
 * path would leave that folder. Extraction stops at the first such entry and returns false,
 * leaving earlier entries on disk.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


namespace Fenberex.EvraLio
{
    class ZipLib
    {
        
        public static bool ExtractFile(string a_ZipFilePath, string a_szTargrtPathToExtract)
        {
            bool bRes = true;
            using ZipInputStream ZipIO = new ZipInputStream(new FileStream(a_ZipFilePath, FileMode.Open, FileAccess.Read));
            ZipEntry ZipEnt = null;
            string szEntryName = null;

            if (a_szTargrtPathToExtract[a_szTargrtPathToExtract.Length - 1] != '\\')
            {
                a_szTargrtPathToExtract += '\\';
            }

            string szExtractPath = Path.GetDirectoryName(a_szTargrtPathToExtract);
            string szBaseExtractPath = szExtractPath;
            
            while(true)
            {
                ZipEnt = ZipIO.GetNextEntry();
                
                byte[] data = new byte[4096];

                if (ZipEnt == null)
                {
                    break;
                }

                if (ZipEnt.IsDirectory)
                {
                    // Directory entry names end with a slash, e.g. bin/, and GetDirectoryName
                    // drops it to give bin.
                    szEntryName = Path.GetDirectoryName(ZipEnt.Name);
                    szExtractPath = Path.Combine(szBaseExtractPath, szEntryName);

                    if (!IsInsideFolder(szBaseExtractPath, szExtractPath))
                    {
                        bRes = false;
                        break;
                    }

                    if (!Directory.Exists(szExtractPath))
                    {
                        Directory.CreateDirectory(szExtractPath);
                    }
                    continue;
                }

                if (ZipEnt.IsFile)
                {
                    szEntryName = ZipEnt.Name;
                    // Files are placed by their full entry name under the base, and parent folders
                    // are created even when no directory entry came first; File.Create overwrites
                    // an existing file.
                    string szFilePath = Path.Combine(szBaseExtractPath, szEntryName);
                    if (!IsInsideFolder(szBaseExtractPath, szFilePath))
                    {
                        bRes = false;
                        break;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(szFilePath));
                    using (FileStream writer = File.Create(szFilePath))
                    {
                        StreamUtils.Copy(ZipIO, writer, data);
                    }
                }
            }

            return bRes;
        }

        private static bool IsInsideFolder(string a_szBasePath, string a_szPath)
        {
            string szBase = Path.GetFullPath(a_szBasePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string szPath = Path.GetFullPath(a_szPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return szPath.StartsWith(szBase, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
