/*
 * Hashes a file's contents into an uppercase hex string behind one interface, so callers choose
 * HMACSHA1 or CRC32 by the class they create. Both hashers open the file read-only while still
 * letting other processes read and write it, and stream it through the algorithm.
 */
namespace M1 {
  using System.IO;
  using System.IO.Hashing;
  using System.Security.Cryptography;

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
      using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        hm.ComputeHash(fileStream);
      }
      string hash = "";
      // Each byte prints as two hex digits, so the hash is always 40 digits long.
      foreach (byte b in hm.Hash) {
        hash += b.ToString("X2");
      }
      hm.Dispose();
      return hash;
    }
  }

  public class CRC32Hasher : FileHasherBase {
    public override string GenerateHash(string fileName) {
      var crc = new Crc32();
      using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        crc.Append(fileStream);
      }
      // X8 pads the 32-bit CRC to eight digits, e.g. 0x1A2B becomes 00001A2B.
      return crc.GetCurrentHashAsUInt32().ToString("X8");
    }
  }

}
