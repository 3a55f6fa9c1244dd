using System;
using System.Collections;
using System.Data.SqlClient;

namespace Aras.Tools.I18N.ExpImpMLData
{
	public class Utils
	{
		/// <summary>
		/// get passed by database initialized at this connection supported languages
		/// </summary>
		internal static Hashtable GetSupportedLanguages(SqlConnection connection, ref Hashtable requestedLanguages)
		{
			Hashtable result = new Hashtable();
			string query = "SELECT code,suffix from language";
			
			SqlCommand com = new SqlCommand(query, connection);
			SqlDataReader dr = com.ExecuteReader();
			while (dr.Read())
			{
				// check if this language is requested
				//
				if (requestedLanguages.ContainsKey(dr["code"]) || requestedLanguages.Keys.Count == 0)
				{
					result[dr["code"]] = dr["suffix"].ToString();
				}
			}
			dr.Close();
			
			// save available languages to requested hashtable
			//
			foreach (string lang in result.Keys)
			{
				// Database suffixes replace the placeholder suffixes, so later XML output uses the
				// real column suffixes.
				requestedLanguages[lang] = result[lang];
			}
			
			
			return result;
			
		}
		/// <summary>
		/// Check that database has table and columns required by this applications
		/// </summary>
		internal static bool CheckDatabaseForLanguageSupport(SqlConnection con)
		{
			// The LANGUAGE table is looked up by name in sysobjects. Its id is then used to check
			// its columns.
			string query = "SELECT id FROM sysobjects WHERE name like 'LANGUAGE'";
			SqlCommand com = new SqlCommand(query, con);
			string tableId = "";
			try
			{
				SqlDataReader dr = com.ExecuteReader();
				if (dr.Read())
				{
					// An empty tableId means the table was not found, or the lookup threw an
					// SqlException.
					tableId = dr[0].ToString();
				}
				dr.Close();
			}
			catch (SqlException)
			{
			}

			// WE DON'T HAVE LANGUAGE TABLE!!!
			//
			if (tableId == "")
			{
				// fatal error, terminate
				LogException(String.Format("Database doesn't contain '{0}.LANGUAGE' table.", Environment.SqlServerLogin));
				return false;
			}
			
			// The column name is formatted into the LIKE pattern, while the table id is passed as
			// a parameter.
			string q = "SELECT name FROM syscolumns WHERE id = @tableId AND name like '{0}'";
			
			try
			{
				com = new SqlCommand(String.Format(q, "code"), con);
				com.Parameters.AddWithValue("@tableId", tableId);
				SqlDataReader dr = com.ExecuteReader();
				if (!dr.Read())
				{
					LogException("Database table 'LANGUAGE' doesn't contain required column 'CODE'.");
					dr.Close();
					return false;
				}
				dr.Close();
				
				com = new SqlCommand(String.Format(q, "suffix"), con);
				com.Parameters.AddWithValue("@tableId", tableId);
				dr = com.ExecuteReader();
				if (!dr.Read())
				{
					LogException("Database table 'LANGUAGE' doesn't contain required column 'SUFFIX'.");
					dr.Close();
					return false;
				}
				
				dr.Close();

			}
			catch (SqlException e)
			{
				// A failed column query is not taken as proof that the columns exist.
				LogException(e.Message);
				return false;
			}

			return true;
		}

		private static void Log(string msg)
		{
			LogManager.Log(msg, LogLevel.Medium);
		}

		private static void LogException(string msg)
		{
			LogManager.Log(msg, LogLevel.High);
		}
	}
}
