/*
 * Holds the details reported for one scanned file, all worked out in the constructor.
 * ToConsoleString joins them into the row whose column order matches the header Program writes.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace M1
{
  [Serializable]
  public class VersionInfo
  {
    public VersionInfo(string rootFolder, string fileName, IFileHasher hasher)
    {
      Folder = Path.GetFullPath(rootFolder);
        FileName = Path.GetFileName(fileName);
        FullPath = Path.GetFullPath(fileName);
        string pathTmp = Path.GetDirectoryName(FullPath);
        string rootTmp = Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (pathTmp.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) != rootTmp)
        {
          // For a file below the root, this is its folder path after the root and one separator:
          // root C:\App with file C:\App\bin\x.dll gives "bin". A file directly in the root leaves
          // it null, an empty CSV field.
          ParentFolderName = Path.GetDirectoryName(FullPath).Substring(rootTmp.Length+1);
        }

      FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fileName);
      
      try
      {
        // A null version or text that Version cannot parse falls back to 0.0; commas become dots,
        // so "1,2,3,4" reads as 1.2.3.4.
        FileVersion = new Version(fvi.FileVersion.Replace(',','.'));
      }
      catch
      {
        FileVersion = new Version(0, 0);
      }

      try
      {
        ProductVersion = new Version(fvi.ProductVersion.Replace(',', '.'));
      }
      catch
      {
        ProductVersion = new Version(0, 0);
      }
      // With a null hasher, Hash stays null.
      if (hasher != null)
      {
        Hash = hasher.GenerateHash(fileName);
      }
    }

    #region Properties
    public string FullPath { get; set; }

    public string ParentFolderName { get; set; }

    public string Folder { get; set; }

    public string FileName { get; set; }

    public string Hash { get; set; }

    public Version FileVersion { get; set; }

    public Version ProductVersion { get; set; }
    #endregion

    public string ToConsoleString()
    {
      return string.Format("{0},{1},{2},{3},{4},{5}", ParentFolderName, FileName, FileVersion, ProductVersion, Hash, Folder);
    }
  }

  [Serializable]
  public class VersionInfoCollection : System.Collections.Generic.List<VersionInfo>
  {
  }
}
