/*
 * Gives each test its own temporary folder and tools to write and read files there. It runs a
 * built executable under mono with that folder as the working directory, and keeps the captured
 * output and exit code. It also queries a SQLite file in the folder. Root is found once, and Exe
 * builds paths under it using the test build's configuration name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Mono.Data.Sqlite;

namespace Tests
{
    /// <summary>Runs the built programs under Mono in a fresh working folder.</summary>
    public class Run
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated runs from sharing files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "arastest-" + Guid.NewGuid().ToString("N"));
        public string Output;
        public int ExitCode;

        public Run()
        {
            Directory.CreateDirectory(Dir);
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a slash, so trimming it makes each GetDirectoryName step one
            // level up; if no ancestor holds the solution file, dir becomes null and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(dir, "ArasTools.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string Exe(string folder, string name)
        {
            // Takes the folder name above the test output folder, for example Debug from
            // bin/Debug/net48.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            return Path.Combine(Root, folder, "bin", configuration, "net48", name);
        }

        public string Path_(string relative)
        {
            return Path.Combine(Dir, relative);
        }

        public string Write(string relative, string text)
        {
            string path = Path_(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string relative)
        {
            return File.ReadAllText(Path_(relative));
        }

        public int Start(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            // Lets Mono accept backslashes and mismatched case in paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // Closing input means a program that reads it gets end of input instead of
                // waiting.
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return ExitCode = process.ExitCode;
            }
        }

        /// <summary>Runs SQL on the SQLite file that stands for a SQL Server database.</summary>
        public object Sql(string sql, string database = "I18N")
        {
            using (var con = new SqliteConnection("Data Source=" + Path_(database + ".db")))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Returns the first column of the first row.
                    return cmd.ExecuteScalar();
                }
            }
        }
    }
}
