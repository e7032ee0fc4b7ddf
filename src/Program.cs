/*
 * Walks a set of folders and writes one comma-separated row per matching file, with its versions
 * and hash, to an output file and, unless quiet, to the console. Main first reads the command line
 * into static fields through LoadParameters, then takes folders from the -f values or from
 * registry install paths. Before each ProcessFolder call it stores the folder in _rootfolder,
 * which every VersionInfo built during that call, recursion included, uses as its base. All output
 * goes through WriteLine, which appends to the file that Main deletes at start.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using M1.Util;

namespace M1
{
    enum MyHashAlgorithm
    {
        CRC32,
        HMACSHA1
    }

    class Program
    {
        static string _assembly = Assembly.GetExecutingAssembly().Location;
        static string _assemblypath = Path.GetDirectoryName(_assembly);
        /// <summary>
        /// Split on '|' into three patterns; a -p value replaces the whole list and uses the same
        /// separator.
        /// </summary>
        static string _searchpatterns = "*.exe|*.dll|*.bin";
        static string _outfile = string.Empty;
        static bool _writeFileHeader = false;
        static bool _useFolderList = false;
        static bool _overrideSearchPattern = false;
        static bool _recurse = false;
        static bool _quiet = false;
        static bool _viewFile = false;
        /// <summary>
        /// Set by Main before each ProcessFolder call and left unchanged during recursion, so every
        /// file below it is reported relative to it.
        /// </summary>
        static string _rootfolder;
        static MyHashAlgorithm _algorithm = MyHashAlgorithm.HMACSHA1; 
        static VersionInfoCollection _versionInfo;
        static ParameterHandler ph;

        static void Main(string[] args)
        {
            LoadParameters(args);

            _versionInfo = new VersionInfoCollection();

            // ================================================================
            // create output file
            // ================================================================
            if (File.Exists(_outfile))
            {
                // WriteLine only appends, so an earlier run's lines would otherwise stay at the
                // top of the file.
                File.Delete(_outfile);
            }

            // With false these lines go only to the console, and not even there when quiet; -h
            // makes them part of the file.
            WriteLine("#----------------------------------------------------------------", _writeFileHeader);
            WriteLine("# " + Path.GetFileName(_assembly) + " started at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),_writeFileHeader);
            WriteLine("# Build Version   : " + Assembly.GetExecutingAssembly().GetName().Version, _writeFileHeader);
            WriteLine("#----------------------------------------------------------------", _writeFileHeader);
            // The column row is always written to the file, and its order matches
            // VersionInfo.ToConsoleString.
            WriteLine("Folder,File,FileVersion,ProductVersion,Hash,BaseFolder", true);

            if (_useFolderList)
            {
                // Each -f value is scanned in the order given; a value that is not an existing
                // directory is skipped without a message.
                foreach (string folder in ph.ParameterCollection.GetParameter("f").Values)
                {
                    if (Directory.Exists(folder))
                    {
                        _rootfolder = folder;
                        ProcessFolder(folder);
                    }
                }
            }
            else
            {
                // Each registry folder is handled in its own try, so one failing folder does not
                // stop the rest.
                Dictionary<string, string> installedPrograms = GetInstalledPrograms();
                foreach (KeyValuePair<string, string> kvp in installedPrograms)
                {
                    try
                    {
                        _rootfolder = kvp.Value;

                        if (Directory.Exists(_rootfolder))
                        {
                            ProcessFolder(_rootfolder);
                        }
                        else
                        {
                            // These messages use Console directly, so they appear even with -q and
                            // never reach the output file.
                            Console.WriteLine("Folder {0} not found", _rootfolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: {0}", ex.Message);
                    }
                }
            }

            if (_viewFile)
            {
                Process.Start(new ProcessStartInfo(_outfile));
            }
        }

        static void LoadParameters(string[] args)
        {
            ph = new ParameterHandler();
            ph.ValidKeys.Add("f", new KeyInfo("Folder", "A folder to search"));
            ph.ValidKeys.Add("a", new KeyInfo("Algorithm", "The hash algorithm to use (CRC32/HMACSHA1)"));
            ph.ValidKeys.Add("r", new KeyInfo("Recurse", "Recurse subfolders"));
            ph.ValidKeys.Add("h", new KeyInfo("Header", "Include header in output file"));
            ph.ValidKeys.Add("q", new KeyInfo("Quiet", "Suppress console output"));
            ph.ValidKeys.Add("p", new KeyInfo("Search Pattern", "Overrides the default search pattern if provided"));
            ph.ValidKeys.Add("v", new KeyInfo("View", "View the generated file in the default text editor"));
        ph.ValidKeys.Add("o", new KeyInfo("Output File", "Output file path"));
            ph.Initialise(args);

            // A key counts as given when GetParameter returns non-null; -f and -p also need at
            // least one value to take effect.
            Parameter p = ph.ParameterCollection.GetParameter("f");
            if (p != null)
            {
                if (p.Values.Count > 0)
                {
                    _useFolderList = true;
                }
            }
            p = ph.ParameterCollection.GetParameter("p");
            if (p != null)
            {
                if (p.Values.Count > 0)
                {
                    _overrideSearchPattern = true;
                }
            }
            // This TryParse is case-sensitive, so "crc32" falls back to HMACSHA1; a numeric string
            // such as "0" parses to CRC32, and any number other than 0 is treated as HMACSHA1 by
            // ProcessFolder.
            p = ph.ParameterCollection.GetParameter("a");
            if (p != null)
            {
                if (p.Values.Count > 0)
                {
                    // An unknown algorithm name fails TryParse, which sets the out parameter to
                    // the enum default CRC32, so the default HMACSHA1 is put back.
                    if (!Enum.TryParse(p.Values[0], out _algorithm))
                    {
                        _algorithm = MyHashAlgorithm.HMACSHA1;
                    }
                }
            }

            // These four switches are set by presence alone; any values given with them are
            // ignored.
            p = ph.ParameterCollection.GetParameter("r");
            if (p != null)
            {
                _recurse = true;
            }

            p = ph.ParameterCollection.GetParameter("q");
            if (p != null)
            {
                _quiet = true;
            }

            p = ph.ParameterCollection.GetParameter("h");
            if (p != null)
            {
                _writeFileHeader = true;
            }

            p = ph.ParameterCollection.GetParameter("v");
            if (p != null)
            {
                _viewFile = true;
            }

            p = ph.ParameterCollection.GetParameter("o");
            if (p != null)
            {
                if (p.Values.Count > 0)
                {
                    // The -o path is kept only if its directory already exists, a relative path
                    // being resolved against the current directory; otherwise the default below is
                    // used with no message.
                    if (Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(p.Values[0]))))
                    {
                        _outfile = p.Values[0];
                    }
                }
            }
        
            if(_outfile == string.Empty)
            {
              // The current working directory, which need not be the program's own folder.
              _outfile = Path.Combine(Environment.CurrentDirectory, "m1vcout.csv");
            }
        }
    
      /// <summary>
      /// Maps a label to an install folder from two registry keys; Main uses only the folders, and
      /// the labels just need to be distinct because Add throws on a repeated one.
      /// </summary>
      static Dictionary<string, string> GetInstalledPrograms()
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            // Registry32 reads the 32-bit view, so on 64-bit Windows the keys are looked up under
            // WOW6432Node.
            RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            using (var rk1 = hklm.OpenSubKey(@"Software\brariFen Gaming Systems\Metropolis Installer\", false))
            {
                // If this key is missing, rk1 is null, and no folder is taken from it.
                foreach (var valueName in rk1?.GetValueNames() ?? new string[0])
                {
                    // The prefix test ignores case, and the exact name InstallPathDB is left out
                    // of this key only.
                    if (valueName.StartsWith("InstallPath", StringComparison.InvariantCultureIgnoreCase) 
                            && valueName != "InstallPathDB")
                    {
                        // Substring(11) removes the 11-character "InstallPath" prefix, e.g.
                        // "InstallPathGame" becomes "Game". The second key's names carry its key
                        // name, so the same suffix under both keys keeps both folders.
                        results.Add(valueName.Substring(11), rk1.GetValue(valueName).ToString());
                    }
                }
            }


            using (var rk2 = hklm.OpenSubKey(@"Software\brariFen Gaming Systems\Metro Shell Installer\", false))
            {
                foreach (var valueName in rk2?.GetValueNames() ?? new string[0])
                {
                    if (valueName.StartsWith("InstallPath", StringComparison.InvariantCultureIgnoreCase))
                    {
                    results.Add(@"Metro Shell Installer\" + valueName.Substring(11), rk2.GetValue(valueName).ToString());
                }
            }
            }

            return results;
        }

        /// <summary>
        /// The patterns are rebuilt on every call, recursive ones included, so -p applies at every
        /// depth.
        /// </summary>
        static void ProcessFolder(string folder)
        {
            string[] patterns;
            if (_overrideSearchPattern)
            {
                patterns = ph.ParameterCollection.GetParameter("p").Values[0].Split('|');
            }
            else
            {
                patterns = _searchpatterns.Split('|');
            }

            foreach (string pattern in patterns)
            {
                // GetFiles searches only this folder, not subfolders; a file matching two patterns
                // is reported twice.
                string[] files = Directory.GetFiles(folder, pattern);
                foreach (string file in files)
                {
                    // Skips any path containing "vshost" and the running program, matched by exact
                    // full path.
                    if (!file.Contains("vshost") && file != _assembly)
                    {
                        try
                        {
                            IFileHasher hasher;
                            if (_algorithm == MyHashAlgorithm.CRC32)
                            {
                                hasher = new CRC32Hasher();
                            }
                            else
                            {
                                hasher = new HMACSHA1Hasher();
                            }

                            // VersionInfo reads the path parts, version resources and hash, so any
                            // file error surfaces from this call.
                            VersionInfo vi = new VersionInfo(_rootfolder, file, hasher);
                            _versionInfo.Add(vi);
                            WriteLine(vi.ToConsoleString(),true);
                        }
                        catch (FileNotFoundException)
                        {
                            // This catch must come before the IOException one, since
                            // FileNotFoundException derives from IOException and would otherwise
                            // be reported as in use.
                            string msg = string.Format("ERROR: File {0} not found.", file);
                            Console.Beep();
                            // Error text goes to the console only and -q hides it, though the beep
                            // and the wait for Enter still happen.
                            WriteLine(msg);
                            Console.WriteLine("Press enter to continue");
                            Console.ReadLine();
                        }
                        catch (IOException)
                        {
                            string msg = string.Format("ERROR: File {0} is in use.", file);
                            Console.Beep();
                            WriteLine(msg);
                            Console.WriteLine("Press enter to continue");
                            Console.ReadLine();
                        }
                        catch (Exception ex)
                        {
                            // Other errors do not pause the scan and are printed even with -q.
                            Console.Beep();
                            Console.WriteLine("Error processing file {0}. Msg={1}", file, ex.Message);
                        }
                    }
                }
            }
            if (_recurse)
            {
                string[] folders = Directory.GetDirectories(folder);
                foreach (string subfolder in folders)
                {
                    // Only a subfolder named exactly .svn is skipped; every other one, at any
                    // depth, is scanned with the same _rootfolder.
                    if (Path.GetFileName(subfolder) != ".svn")
                    {
                        ProcessFolder(subfolder);
                    }
                }
            }
        }

        static void WriteLine(string msg)
        {
            WriteLine(msg, false);
        }

        /// <summary>
        /// Quiet mode affects only the console; file output depends solely on writeToFile.
        /// </summary>
        static void WriteLine(string msg, bool writeToFile)
        {
          if (!_quiet)
          {
            Console.WriteLine(msg);
          }

          if (writeToFile)
          {
            // The file is opened, created if missing, and closed for every line, so rows already
            // written stay in it if the run stops early.
            using (StreamWriter sw = File.AppendText(_outfile))
            {
              sw.WriteLine(msg);
            }
          }
        }
    }
}
