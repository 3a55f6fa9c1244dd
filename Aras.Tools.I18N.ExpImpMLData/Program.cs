/*
 * Entry point of the language tool. Main loads application settings, lets command-line arguments
 * of the form -key:value override the keys that already exist, chooses import or export,
 * initializes Environment, and runs the matching class with the root element of the XML
 * configuration file. An exception from the run is written to the log, not the console. LogManager
 * is a static file logger that opens its file on first use from Environment's log_file and
 * log_level, so Environment.Init must run before the first log call.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace Aras.Tools.I18N.ExpImpMLData
{
	class LanguageTool
	{
		enum RunMode {Import, Export}

		/// <summary>
		/// As an unset static field it holds the enum's first value, Import, so a run with only
		/// setting arguments performs an import.
		/// </summary>
		private static RunMode runMode;

		[STAThread]
        private static void Main(string[] args)
        {
            //initialize environment parameters from system configuration file
            Hashtable runtimeSettings = new Hashtable();
            // All appSettings keys are loaded first; only keys present here can be overridden from
            // the command line.
            foreach (string sKey in ConfigurationSettings.AppSettings.AllKeys)
                runtimeSettings[sKey] = ConfigurationSettings.AppSettings[sKey];

            bool showUsageInfo = false;

            if (args.Length == 0)
            {
                Console.WriteLine("Startup parameter are required.");
                showUsageInfo = true;
            }
            else // analyze command line arguments
                foreach (string arg in args)
                {
                    // Arguments are matched exactly and case-sensitively, and a later mode switch
                    // replaces an earlier one.
                    switch (arg)
                    {
                        case "-import":
                            runMode = RunMode.Import;
                            break;
                        case "-export":
                            runMode = RunMode.Export;
                            break;
                        case "/?":
                        case "/h":
                        case "-h":
                        case "--h":
                        case "-help":
                        case "--help":
                            showUsageInfo = true;
                            break;
                        default:
                            string key = String.Empty;
                            string value = String.Empty;
                            // "-folder:C:\data" splits at the first colon into key "folder" and
                            // value "C:\data", so the value may itself contain colons.
                            if (arg.StartsWith("-") && arg.IndexOf(":") > 0)
                            {
                                key = arg.Substring(1, arg.IndexOf(":") - 1);
                                value = arg.Substring(arg.IndexOf(":") + 1);
                                // A well-formed argument whose key is not in the settings still
                                // falls through to the unknown-parameter message.
                                if (runtimeSettings.ContainsKey(key))
                                {
                                    runtimeSettings[key] = value;
                                    // This break leaves the switch and skips the unknown-parameter
                                    // message.
                                    break;
                                }
                            }
                            Console.WriteLine(String.Format("Unknown parameter:{0}", arg));
                            showUsageInfo = true;
                            break;
                    };
                }

            //if there is several parameters that don't correspond to pattern 
            //we need to display help info

            if (showUsageInfo)
            {
                Console.WriteLine("usage: LanguageTool.exe [-export/-import] [-config_file:<file path>]");
                Console.WriteLine("         [-folder:<folder path>] [-log_file:<file path>] [-log_level:<log level>]");
                Console.WriteLine("         [-server:<SQL server name>] [-db:<database name>] [-login:<login name>] [-pwd:<login password>]");
                Console.WriteLine();
                Console.WriteLine("where:");
                Console.WriteLine("       -export - exports data from database;");
                Console.WriteLine("       -import - imports translated data to database;");
                Console.WriteLine("       -config - path to a config file for current action, import or export;");
                Console.WriteLine("       -folder - path to a data folder( output data for export / input data for import );");
                Console.WriteLine("       -log_file - path to a log file;");
                Console.WriteLine("       -log_level - logging level(high, medium, low);");
                return;
            }

            // Usage errors return before this point, so the environment is initialized only for a
            // valid run.
            try
            {
                //Initialize working environment
                Environment.Init(runtimeSettings);

                //Perform specified actions
                Run(runMode);


            }
            catch (Exception ex)
            {
                // Errors from the run reach only the log file, which is opened at this point if no
                // message has yet been logged.
                LogManager.Log(ex.Message + ex.StackTrace, LogLevel.Low);
            }

        }

        /// <summary>
        /// Performs actions specified in command line.
        /// </summary>
        /// <param name="runmode">Specifies how to use input configuration.</param>
        private static void Run(RunMode runMode)
        {
            // Both modes load the configuration file only here, so a missing file throws
            // FileNotFoundException, which Main then logs.
            switch (runMode)
            {
                case RunMode.Export:
                    LanguageExport export = new LanguageExport(GetConfig().DocumentElement);
                    export.Export();
                    break;
                case RunMode.Import:
                    LanguageImport import = new LanguageImport(GetConfig().DocumentElement);
                    import.Import();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        private static XmlDocument GetConfig()
        {
            return GetConfig(Environment.ConfigurationFilePath);
        }

        /// <summary>
        /// A null or missing path fails File.Exists and throws FileNotFoundException with the path
        /// in its message.
        /// </summary>
        private static XmlDocument GetConfig(string configFilePath)
        {
            //verify that file exists
            if (File.Exists(configFilePath))
            {
                XmlDocument config = new XmlDocument();
                config.Load(configFilePath);
                return config;
            }
            else
            {
                string errMsg = String.Format("Test configuration file {0} doesn't exist.", configFilePath);
                throw new FileNotFoundException(errMsg);
            }
        }
    }

    /// <summary>
    /// Helper class that performs data output to the log file.
    /// </summary>
    public class LogManager : IDisposable
    {
        /// <summary>
        /// One writer shared by all callers; Init creates it on first use.
        /// </summary>
        private static StreamWriter log;
        /// <summary>
        /// Keeps the enum's default value when log_level matches no name.
        /// </summary>
        private static LogLevel logLevel;

        private static void Init()
        {
            // Names are compared trimmed and lower-cased, so "MEDIUM " matches Medium.
            string strLogLevel = Environment.LogLevel;
            Type enumType = typeof(LogLevel);
            foreach (object logLevelValue in Enum.GetValues(enumType))
                if (strLogLevel.Trim().ToLower() == Enum.GetName(enumType, logLevelValue).Trim().ToLower())
                {
                    logLevel = (LogLevel)logLevelValue;
                    break;
                }

            // Creates the log file's folder if it does not exist, so the StreamWriter below can
            // create the file.
            FileInfo logFileInfo = new FileInfo(Environment.LogFile);
            if (!logFileInfo.Directory.Exists)
                logFileInfo.Directory.Create();

            // This StreamWriter constructor overwrites any existing file, and AutoFlush writes
            // each line to disk at once.
            log = new StreamWriter(Environment.LogFile);
            log.AutoFlush = true;
        }
        internal static void Log(string msg, LogLevel level)
        {
            // Initialization is lazy and happens on the first message.
            if (log == null)
                Init();
            // A message whose level is lower than the configured level is dropped.
            if (level < logLevel)
                return;
            log.WriteLine(msg);
        }
        /// <summary>
        /// Messages logged without a level use High.
        /// </summary>
        internal static void Log(string msg)
        {
            Log(msg, LogLevel.High);
        }
        /// <summary>
        /// Closes the static writer, which every instance of this class shares.
        /// </summary>
        public void Dispose()
        {
            if(log != null)
                log.Close();
        }
        /// <summary>
        /// The finalizer closes the writer through Dispose.
        /// </summary>
        ~LogManager()
        {
            Dispose();
        }
    }
}
