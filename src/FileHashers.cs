namespace M1 {
  using System.IO;
  using System.Security.Cryptography;

  /// <summary>
  /// Contract for turning a file's contents into a text hash; the result is written as the Hash
  /// column of the CSV.
  /// </summary>
  public interface IFileHasher {
    string GenerateHash(string fileName);
  }

  public abstract class FileHasherBase : IFileHasher {
    #region IFileHasher Members

    public abstract string GenerateHash(string fileName);

    #endregion
  }

  public class HMACSHA1Hasher : FileHasherBase {
    public override string GenerateHash(string fileName) {
      var hm = new HMACSHA1(new byte[] { });
      // FileShare.ReadWrite lets files that other processes hold open for writing still be hashed.
      using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        hm.ComputeHash(fileStream);
      }
      string hash = "";
      // Each byte prints as one or two hex digits with no padding, so byte values below 16 lose
      // their leading zero.
      foreach (byte b in hm.Hash) {
        hash += b.ToString("X");
      }
      return hash;
    }
  }

}
