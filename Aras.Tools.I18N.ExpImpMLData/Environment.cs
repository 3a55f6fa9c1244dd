/*
 * Holds the application's settings in one static table that Main fills through Init, and exposes
 * them as read-only properties looked up by fixed keys such as log_file, folder and config_file.
 * The database properties first look in an optional dictionary set by ApplyDbSettings and fall
 * back to the settings table, so values from the import configuration win over application
 * settings and command-line values. DBConnectionString joins the four database properties into a
 * SQL Server connection string. Init must run before any property is read, because a key that was
 * never set returns null.
 */
using System;
using System.Collections;

namespace Aras.Tools.I18N.ExpImpMLData
{
	/// <summary>
	/// Defines working environment for application parameters
	/// </summary>
	public class Environment
	{
		//settings that were initialized in Main method,
        //several setting could come for command line
		static private Hashtable appSettings = new Hashtable();

		/// <summary>
		/// A missing key yields null, because a Hashtable indexer returns null instead of throwing.
		/// </summary>
		static private string AppSettings(object key)
		{
			return (string)appSettings[key];
		}
		

		/// <summary>
		/// Copies entries into the shared table instead of replacing it, so repeated calls merge,
		/// and a later value for the same key overwrites an earlier one.
		/// </summary>
		public static void Init(Hashtable settings) 
		{
			foreach(object key in settings.Keys)
				appSettings[key] = settings[key];
		}
		#region report settings
		public static string LogFile 
		{
			get
			{
				return AppSettings("log_file");
			}
		}
		
		public static string LogLevel
		{
			get
			{
				return AppSettings("log_level");
			}
		}
		#endregion

		public static string DataFolder 
		{
			get
			{
				return AppSettings("folder");
			}
		}
		
        #region Server and database settings
        //contains values for database connection properties that were specified in configuration file (if any).
        //if contains some values they can be initialized with more priority than one that were read from
        //application configuration file.
        static IDictionary dbConnectionString = null;

        /// <summary>
        /// Keeps the dictionary itself rather than copying it; passing null turns the override off,
        /// because each property below checks for null first.
        /// </summary>
        public static void ApplyDbSettings(IDictionary dbSettings)
        {
            dbConnectionString = dbSettings;
        }

        public static string DatabaseName 
        {
            get
            {
                // The override is used only when its key is present; otherwise the value comes
                // from the settings table.
                if (dbConnectionString != null && dbConnectionString.Contains("db"))
                    return dbConnectionString["db"].ToString();
                return AppSettings("db");
            }
        }
        public static string SqlServerName
        {
            get
            {
                if (dbConnectionString != null && dbConnectionString.Contains("server"))
                    return dbConnectionString["server"].ToString();
                return AppSettings("server");
            }
        }
        public static string SqlServerLogin
        {
            get
            {
                if (dbConnectionString != null && dbConnectionString.Contains("login"))
                    return dbConnectionString["login"].ToString();
                return AppSettings("login");
            }
        }
        public static string SqlServerPassword
        {
            get
            {
                if (dbConnectionString != null && dbConnectionString.Contains("pwd"))
                    return dbConnectionString["pwd"].ToString();
                return AppSettings("pwd");
            }
        }
        
        #endregion

        public static string DBConnectionString
	    {
            
            get
            {
                // For server S, login L, password P and database D this gives
                // "server=S;uid=L;pwd=P;database=D", with each part resolved through the override
                // rules above.
                return String.Format("server={0};uid={1};pwd={2};database={3}",
                                     SqlServerName, SqlServerLogin, SqlServerPassword,
                                     DatabaseName);
            }
	    }

		public static string ConfigurationFilePath
		{
			get
			{
				// Null when no config_file setting exists; GetConfig in Program then fails its
				// File.Exists check and throws FileNotFoundException.
				string filePath = AppSettings("config_file");
				return filePath;
			}
		}
        
	}
}
