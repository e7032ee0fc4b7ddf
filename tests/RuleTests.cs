/*
 * Checks ParameterHandler's argument parsing in process, with no child process, and VersionInfo's
 * relative Folder column on a temporary tree.
 */
using System;
using System.IO;
using M1.Util;
using Xunit;

namespace M1.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Key q is registered but never passed, so a valid key left off the command line can be
        /// shown to give null.
        /// </summary>
        static ParameterHandler Initialise(params string[] args)
        {
            var ph = new ParameterHandler();
            ph.ValidKeys.Add("f", new KeyInfo("Folder", "A folder to search"));
            ph.ValidKeys.Add("r", new KeyInfo("Recurse", "Recurse subfolders"));
            ph.ValidKeys.Add("q", new KeyInfo("Quiet", "Suppress console output"));
            ph.Initialise(args);
            return ph;
        }

        [Fact]
        public void Initialise_CollectsValuesPerKeyAndDropsUnknownKeys()
        {
            // A and B go to f; -x is unknown, so current becomes null and X is dropped; -r gets an
            // empty entry; the second -f reuses the existing entry, so C follows A and B.
            ParameterHandler ph = Initialise("-f", "A", "B", "-x", "X", "-r", "-f", "C");

            Assert.Equal(new[] { "A", "B", "C" }, ph.ParameterCollection.GetParameter("f").Values);
            Assert.Empty(ph.ParameterCollection.GetParameter("r").Values);
            Assert.Null(ph.ParameterCollection.GetParameter("q"));
            Assert.Null(ph.ParameterCollection.GetParameter("x"));
        }

        [Fact]
        public void VersionInfo_FolderColumnIsRelativeToRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "m1-" + Guid.NewGuid().ToString("N"));
            string deep = Path.Combine(root, "sub", "deeper");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(root, "a.bin"), "a");
            File.WriteAllText(Path.Combine(deep, "d.bin"), "d");
            try
            {
                // With or without a trailing separator on the root, a file directly in it has a
                // null ParentFolderName.
                Assert.Null(new VersionInfo(root, Path.Combine(root, "a.bin"), null).ParentFolderName);
                Assert.Null(new VersionInfo(root + Path.DirectorySeparatorChar, Path.Combine(root, "a.bin"), null).ParentFolderName);
                VersionInfo vi = new VersionInfo(root + Path.DirectorySeparatorChar, Path.Combine(deep, "d.bin"), null);
                Assert.Equal(Path.Combine("sub", "deeper"), vi.ParentFolderName);
                // With a null third argument the hash column is empty, giving two commas before
                // the root.
                Assert.Equal(",a.bin,0.0,0.0,," + root, new VersionInfo(root, Path.Combine(root, "a.bin"), null).ToConsoleString());
            }
            finally
            {
                // The finally block removes the tree even when an assertion fails.
                Directory.Delete(root, true);
            }
        }
    }
}
