/*
 * Runs the built tool as a separate process against a throwaway folder tree and checks the CSV
 * file and console text it produces. The constructor builds the tree under a unique temp folder,
 * and Dispose deletes it again. Run and Install both go through Start, which launches the process
 * with that folder as working directory and a registry path inside it. The CSV therefore lands in
 * the folder, and registry entries written by Install are seen by later Run calls in the same
 * test. Csv reads the result file back for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace M1.Tests
{
    /// <summary>
    /// Each test starts the built M1.exe under mono in a temporary folder, as a user does.
    /// </summary>
    public class JobTests : IDisposable
    {
        // HMACSHA1 (empty key) and CRC-32 of the text "123456789".
        const string _binHmac = "F6C95C2C7C9A7ECC21BA590647C185E6E9A4C098";
        const string _binCrc = "CBF43926";

        /// <summary>
        /// The "N" format gives the GUID as bare hex digits, so each test instance, and xUnit makes
        /// one per test, gets its own folder and tests never share output files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "m1-" + Guid.NewGuid().ToString("N"));
        readonly string _app;
        readonly string _registry;

        public JobTests()
        {
            _app = Path.Combine(_dir, "app");
            _registry = Path.Combine(_dir, "registry");
            Directory.CreateDirectory(Path.Combine(_app, "sub"));
            // A dll inside .svn lets the recurse test check that such folders are skipped even
            // though the file itself would be listed.
            Directory.CreateDirectory(Path.Combine(_app, ".svn"));
            File.WriteAllText(Path.Combine(_app, "a.bin"), "123456789");
            File.WriteAllText(Path.Combine(_app, "notes.txt"), "text");
            File.WriteAllText(Path.Combine(_app, "sub", "s.dll"), "sub");
            File.WriteAllText(Path.Combine(_app, ".svn", "hidden.dll"), "svn");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M1.exe"), Path.Combine(_app, "tool.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string Run(params string[] args)
        {
            // The exe path goes first so mono runs it and the test's own arguments follow as the
            // tool's arguments.
            return Start("mono", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M1.exe") }.Concat(args));
        }

        /// <summary>
        /// Records a folder in the test's registry through the installers' stand-in.
        /// </summary>
        void Install(string installer, string name, string folder)
        {
            // Four ".." steps climb from the test output folder to the folder that holds stubs;
            // moving the build output to another depth breaks this path.
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "installer.sh");
            Start("bash", new[] { stub, installer, name, folder });
        }

        string Start(string fileName, IEnumerable<string> args)
        {
            // Each argument is wrapped in double quotes and all are joined by spaces, so a temp
            // path containing spaces still arrives as one argument.
            var psi = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            // The tool and the installer script both see this variable, so registry entries live
            // in a folder private to the test and vanish with it.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            using (Process process = Process.Start(psi))
            {
                // Closing input at once means any console read by the child gets end of input
                // instead of waiting on the test.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so the child can't block on a full
                // output pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test here, for Install calls as well as tool runs.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// With no -o the tool writes this name into its working directory, which Start sets to
        /// _dir.
        /// </summary>
        string[] Csv(string name = "m1vcout.csv")
        {
            return File.ReadAllLines(Path.Combine(_dir, name));
        }

        [Fact]
        public void ScanGivenFolders_ListsProgramFilesWithVersionsAndHash()
        {
            string other = Path.Combine(_dir, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "o.dll"), "other");

            // The missing folder must not stop the run, and both -f keys add to one folder list. A
            // count of 4 (header, a.bin, tool.exe, o.dll) shows notes.txt and sub are not listed
            // without -p or -r.
            string console = Run("-f", _app, Path.Combine(_dir, "missing"), "-f", other);

            string[] csv = Csv();
            Assert.Equal("Folder,File,FileVersion,ProductVersion,Hash,BaseFolder", csv[0]);
            // A file directly in a given folder has an empty Folder column; BaseFolder holds the
            // folder as given.
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, csv);
            Assert.Contains(csv, l => l.StartsWith(",tool.exe,1.0.0.0,"));
            Assert.Contains(csv, l => l.StartsWith(",o.dll,0.0,0.0,") && l.EndsWith("," + other));
            Assert.Equal(4, csv.Length);
            Assert.Contains("# Build Version", console);
            Assert.Contains(",a.bin,", console);
        }

        [Fact]
        public void ChooseHash_Crc32OrHmacSha1WhenNameUnknown()
        {
            Run("-a", "CRC32", "-f", _app);
            Assert.Contains(",a.bin,0.0,0.0," + _binCrc + "," + _app, Csv());

            // An algorithm name the tool does not know gives the same hash as the default run;
            // each run overwrites the CSV.
            Run("-a", "SHA256", "-f", _app);
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, Csv());
        }

        [Fact]
        public void Recurse_ListsSubfoldersRelativeToRootButNotSvn()
        {
            Run("-r", "-f", _app);

            string[] csv = Csv();
            // The Folder column holds the path below the root, here "sub", while BaseFolder stays
            // the root.
            Assert.Contains(csv, l => l.StartsWith("sub,s.dll,0.0,0.0,") && l.EndsWith("," + _app));
            Assert.DoesNotContain(csv, l => l.Contains("hidden.dll"));
        }

        [Fact]
        public void SearchPatterns_OnlyMatchingFiles()
        {
            File.WriteAllText(Path.Combine(_app, "c.cfg"), "cfg");

            Run("-p", "*.txt|*.cfg", "-f", _app);

            // Skip(1) drops the header, column 1 is the file name, and sorting keeps the check
            // independent of directory order.
            string[] files = Csv().Skip(1).Select(l => l.Split(',')[1]).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "c.cfg", "notes.txt" }, files);
        }

        [Fact]
        public void Header_WrittenToFile()
        {
            Run("-h", "-f", _app);

            string[] csv = Csv();
            Assert.StartsWith("#---", csv[0]);
            Assert.StartsWith("# Build Version", csv[2]);
            Assert.Equal("Folder,File,FileVersion,ProductVersion,Hash,BaseFolder", csv[4]);
        }

        [Fact]
        public void Quiet_NothingOnConsoleButFileWritten()
        {
            Assert.Equal("", Run("-q", "-f", _app));
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, Csv());
        }

        [Fact]
        public void OutputFile_BareNameUsedAndMissingFolderFallsBack()
        {
            Run("-o", "report.csv", "-f", _app);
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, Csv("report.csv"));
            Assert.False(File.Exists(Path.Combine(_dir, "m1vcout.csv")));

            // The -o folder does not exist, so the run must still succeed and write to the default
            // name instead.
            Run("-o", Path.Combine(_dir, "nowhere", "r.csv"), "-f", _app);
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, Csv());
        }

        [Fact]
        public void InstalledPrograms_ScansRegisteredFoldersButDb()
        {
            foreach (string name in new[] { "game", "db", "shell" })
            {
                Directory.CreateDirectory(Path.Combine(_dir, name));
                File.WriteAllText(Path.Combine(_dir, name, name + ".exe"), name);
            }
            // Either installer's key may be missing, and both may use the same name.
            Install("shell", "Game", Path.Combine(_dir, "shell"));
            // Only the shell installer's key exists here; deleting the registry next leaves only
            // the metropolis key for the following run.
            Assert.Contains(",shell.exe,", Run());
            Directory.Delete(_registry, true);
            Install("metropolis", "Game", Path.Combine(_dir, "game"));
            Assert.Contains(",game.exe,", Run());
            // "Game" is now registered under both installers, "DB" must be skipped, and "Old"
            // points to a folder that was never made, which must be reported without failing the
            // run.
            Install("metropolis", "DB", Path.Combine(_dir, "db"));
            Install("shell", "Game", Path.Combine(_dir, "shell"));
            Install("shell", "Old", Path.Combine(_dir, "gone"));

            string console = Run();

            string[] csv = Csv();
            Assert.Contains(csv, l => l.StartsWith(",game.exe,") && l.EndsWith("," + Path.Combine(_dir, "game")));
            Assert.Contains(csv, l => l.StartsWith(",shell.exe,") && l.EndsWith("," + Path.Combine(_dir, "shell")));
            Assert.DoesNotContain(csv, l => l.Contains("db.exe"));
            Assert.Contains("Folder " + Path.Combine(_dir, "gone") + " not found", console);
        }

        [Fact]
        public void UnknownKey_ListsValidKeysAndRunGoesOn()
        {
            string other = Path.Combine(_dir, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "o.dll"), "other");

            // When -x is not a valid key the handler drops "other", because it clears the current
            // key, so the folder after it must not be scanned.
            string console = Run("-f", _app, "-x", other);

            Assert.Contains("Unknown key -x", console);
            // Each valid key is listed as "-key  Name: Description", two spaces after the key.
            Assert.Contains("-o  Output File: Output file path", console);
            string[] csv = Csv();
            Assert.Contains(",a.bin,0.0,0.0," + _binHmac + "," + _app, csv);
            Assert.DoesNotContain(csv, l => l.Contains("o.dll"));
        }
    }
}
