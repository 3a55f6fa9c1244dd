using System;
using System.Data.SqlClient;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.IO;

namespace Aras.Tools.I18N.ExpImpMLData
{
	internal class LanguageExport
	{
		// hashtable of the registered languages in the database. language 'COE' is used by default
		// key is the language code, value is the language suffix (xml files for translator)
		//
		private Hashtable supportedLanguages;

		// hashtable of languages for export. language 'COE' is used by default
		//
		private Hashtable requestedLanguages;

		// hashtable of itemtypes and their properties for export
		// key is the IT name, value is the list of properties (empty list is for all)
		//
		private Hashtable itForExport;

		// hashtable of packages for export
		// key string is package name, value is a doc object for storing export data
		//
		private Hashtable requestedPackages;

		// where-conditions for itemtypes
		// key string is it name, value is where-condition
		//
		private Hashtable whereConditionsForIt;
		
		
		public LanguageExport(XmlElement config)
		{
			// get database settings
			//
			XmlElement dbSettings = (XmlElement)config.SelectSingleNode("./database");
			// Every attribute of the database element is passed on unchanged, keyed by its
			// attribute name.
			if (dbSettings != null)
			{
				
				Hashtable settings = new Hashtable();
				foreach (XmlAttribute attr in dbSettings.Attributes)
				{
					settings[attr.Name] = attr.Value;
				}
				Environment.ApplyDbSettings(settings);
			}
			else
			{
				// Without a database element the connection settings already held by Environment
				// are used as they are.
				Log("There is no database specified in configuration file. Application configuration settings will be used.");
			}


			// 1. get requested languages (by default there are none)
			//
			requestedLanguages = new Hashtable();
			XmlElement xmlLanguages = (XmlElement)config.SelectSingleNode("languages");
			if (xmlLanguages != null)
			{
				// GetAttribute returns an empty string when the attribute is absent, so a
				// languages element without a list requests no languages.
				string langList = xmlLanguages.GetAttribute("list").ToLower();
				if (langList == String.Empty)
				{
					requestedLanguages = new Hashtable();
				}
				else
				{
					foreach (string lang in langList.Split(','))
					{
						string l = lang.Trim();
						// The value starts as a placeholder suffix, for example "de" gives "_de".
						// GetSupportedLanguages later overwrites it with the suffix stored in the
						// database.
						requestedLanguages[l] = "_" + l;
					}
				}
			}

			// 2. get ItemTypes for export
			// ---
			// <itemtype name='Product'>
			//	<properties list='name, manufacture, description' />
			//  <where>
			//		where_expression
			//  </where>
			// </itemtype>
			//
			itForExport = new Hashtable();
			whereConditionsForIt = new Hashtable();
			// An item type that appears twice replaces the properties and where-condition of its
			// earlier entry.
			foreach (XmlElement xmlItemType in config.SelectNodes("itemtype"))
			{
				string itName = xmlItemType.GetAttribute("name");
				XmlElement xmlProperties = (XmlElement)xmlItemType.SelectSingleNode("properties");
				ArrayList properties = new ArrayList();
				// An empty property list means that every multilingual property of the item type
				// is exported.
				if (xmlProperties != null)
				{
					string propList = xmlProperties.GetAttribute("list").Trim().ToLower();
					if (propList != String.Empty)
					{
						properties = new ArrayList(propList.Replace(" ", "").Split(','));
					}
				}
				itForExport[itName] = properties;

				string where = string.Empty;

				XmlElement xmlWhereCond = (XmlElement)xmlItemType.SelectSingleNode("where");
				// The leading " where " lets the condition be appended directly after the table
				// name in the select query.
				if (xmlWhereCond != null && xmlWhereCond.InnerText != "")
				{
					where = " where " + xmlWhereCond.InnerText;
				}

				// An empty string is stored when there is no condition, so formatting the query
				// adds nothing after the table name.
				whereConditionsForIt[itName] = where;
			}

			// 3. get packages for export
			// packages content will be printed to separate files
			// ---
			// <packages list="package1, package2, package3" />
			//
			requestedPackages = new Hashtable();
			XmlElement xmlPackages = (XmlElement)config.SelectSingleNode("packages");
			if (xmlPackages != null)
			{
				string packList = xmlPackages.GetAttribute("list");
				if (packList != String.Empty)
				{
					foreach (string pl in packList.Split(','))
					{
						string p = pl.Trim();
						// Package is a struct, but doc and root are references, so copies taken
						// from this table still write into the same document.
						requestedPackages[p] = new Package(p, "export");
					}
				}
			}
		}

		/// <summary>
		/// Get list of multilingual properties of the itemtype
		/// </summary>
		private StringCollection GetMLPropertiesForIT(SqlConnection con, string itName)
		{
			string query = "SELECT name FROM PROPERTY WHERE data_type like 'ml_string' AND ( source_id in (SELECT id FROM ITEMTYPE WHERE name like @itName ))";
			SqlCommand com = new SqlCommand(query, con);
			com.Parameters.AddWithValue("@itName", itName);
			SqlDataReader dr = com.ExecuteReader();

			StringCollection mlProperties = new StringCollection();
			while (dr.Read())
			{
				mlProperties.Add((string)dr[0]);
			}
			dr.Close();

			return mlProperties;
		}

		/// <summary>
		/// Get list of itemtypes having needed ml-properties (export only!)
		/// </summary>
		private ICollection GetExportItemTypes(SqlConnection connection)
		{
			// The column list is formatted into the text, while the item type name stays a
			// parameter.
			string query = "select {0} from itemtype where name like @itName";
			ArrayList allItemTypes = new ArrayList();

			foreach (string itName in itForExport.Keys)
			{
				ArrayList exportProps = new ArrayList();

				StringBuilder sb = new StringBuilder();
				foreach (string prop in ItemType.RequiredProperties)
				{
					sb.AppendFormat("{0},", prop);
				}
									
				StringCollection availProps = GetMLPropertiesForIT(connection, itName);
				// Item types without multilingual properties are skipped and never reach the
				// export list.
				if (availProps.Count == 0)
				{
					Log("ItemType '{0}' doesn't have multilingual properties.", itName);
					continue;
				}

				// list of need properties defined. check for availability
				//
				if (((ArrayList)itForExport[itName]).Count > 0)
				{
					foreach (string propName in (ArrayList)itForExport[itName])
					{
						if (availProps.Contains(propName))
						{
							exportProps.Add(propName);
						}
						else
						{
							Log("Property {0} specified for {1} itemtype doesn't exist or is not a multilingual.", propName, itName);
						}
					}
				}
				else
				{
					// no properties in config file, export all
					//
					exportProps.AddRange(availProps);
				}

				string required = sb.ToString();
				// This drops the trailing comma, so RequiredProperties must not be empty.
				required = required.Substring(0, required.Length - 1);
				string q = String.Format(query, required);
				SqlCommand com = new SqlCommand(q, connection);
				com.Parameters.AddWithValue("@itName", itName);
				SqlDataReader dr = null;
				try
				{
					dr = com.ExecuteReader();
					Hashtable ps = new Hashtable();
					// If several item types match the name, the values from the last row are kept.
					while (dr.Read())
					{
						foreach (string prop in ItemType.RequiredProperties)
						{
							ps[prop] = dr[prop];
						}
					}
					// The item type is added even when no row matched, and then ps is empty.
					allItemTypes.Add(new ItemType(itName, ps, exportProps));
					Log(string.Format("ItemType '{0}' successfully loaded.", itName));
				}
				catch (SqlException e)
				{
					LogException(String.Format("Failed to load ItemType '{0}': {1}", itName, e.Message));
				}
				finally
				{
					if (dr != null)
						dr.Close();
				}
			}
			return allItemTypes;
		}

		private ICollection GetExportItemsForIT(SqlConnection connection, ItemType it)
		{
			ArrayList allItems = new ArrayList();
			string query = "SELECT {0} FROM {1}{2}";

			
			// form query
			StringBuilder sb = new StringBuilder();
			StringCollection res = new StringCollection();
			foreach (string required in ItemData.RequiredProperties)
			{
				sb.AppendFormat("{0},", required);
			}
			res.AddRange(ItemData.RequiredProperties);
			
			foreach (string propName in it.MultilingualProperties)
			{
				foreach (string lang in supportedLanguages.Keys)
				{
					// The column name is the property name plus the language suffix. For example
					// "name" with "_de" gives "name_de".
					string q = String.Format("{0}{1}", propName, supportedLanguages[lang]);
					sb.AppendFormat("{0},", q);
					res.Add(q);
				}
			}


			string s = sb.ToString();
			// This drops the trailing comma left by the loop.
			s = s.Substring(0, s.Length - 1);
			// InstanceData is used as the table name, and the configured where-condition is
			// appended after it.
			SqlCommand com = new SqlCommand(String.Format(query, s, it.InstanceData, (string)whereConditionsForIt[it.Name]), connection);
			SqlDataReader dr = null;
			try
			{
				dr = com.ExecuteReader();

				while (dr.Read())
				{
					ItemData itData = new ItemData(it);
					foreach (string propName in res)
					{
						itData[propName] = dr[propName];
					}
					allItems.Add(itData);
				}
				dr.Close();
			}
			catch (SqlException e)
			{
				if (dr != null)
					dr.Close();
				// On a query error, the items read so far are still returned.
				LogException("Failed to export items of the '{0}' itemtype: {1} {2}", it.Name, e.Message, e.StackTrace);
			}

			return allItems;
		}

		public void Export()
		{
			Log("Export started...");
			SqlConnection conn = null;
			try
			{
				Log("Connect to database {0}", Environment.DBConnectionString);
				conn = new SqlConnection(Environment.DBConnectionString);
				conn.Open();

				// check database for my 'LANGUAGE' id
				//
				if (!Utils.CheckDatabaseForLanguageSupport(conn))
				{
					LogException("Export failed.");
					return;
				}

				// update list of requested languages by available in database
				//
				supportedLanguages = Utils.GetSupportedLanguages(conn, ref requestedLanguages);

				// Each item type is written to its own file in the data folder and in every
				// package folder.
				foreach (ItemType it in GetExportItemTypes(conn))
				{

					XmlDocument xml = new XmlDocument();
					XmlNode root = xml.CreateElement("export");
					// create hashtable for packages
					// key is strign id, value is package string
					//
					Hashtable itemsPackage = new Hashtable();
					// ELEMENT_ID is joined on config_id, so this table maps config ids to their
					// package. If an item is in several packages, the last one wins.
					foreach (Package package in requestedPackages.Values)
					{
						foreach (ItemData item in GetItemsInPackage(conn, it, package.Name))
						{
							itemsPackage[item["id"]] = package;
						}
					}
					
					// export main ItemType data
					//
					foreach (ItemData item in GetExportItemsForIT(conn, it))
					{
						// Items listed in no requested package go to the main document, and the
						// rest go to their package document.
						if (!itemsPackage.ContainsKey(item["config_id"]))
						{
							root.AppendChild(item.ToXmlNode(xml, requestedLanguages));
						}
						else
						{
							Package p = (Package)itemsPackage[item["config_id"]];
							p.root.AppendChild(item.ToXmlNode(p.doc, requestedLanguages));
						}
					}

					// form data for exporting package
					//
					string dataFolder = Environment.DataFolder + Path.DirectorySeparatorChar;
					foreach (Package package in requestedPackages.Values)
					{
						package.doc.AppendChild(package.root);
						// Each package gets its own subfolder named after the package.
						string packageFolder =  dataFolder + package.Name;
						// create data directory if it doesn't exist
						//
						
						if (!Directory.Exists(packageFolder))
						{
							try
							{
								Directory.CreateDirectory(packageFolder);
							}
							catch (UnauthorizedAccessException e)
							{
								LogException("Program does not have the required permission. Failed to create output directory: {0}", e.Message);
							}
							catch (ArgumentException e)
							{
								LogException("Invalid argument. Failed to create output directory: {0}", e.Message);
							}
							catch (IOException e)
							{
								LogException("I/O error occurs. Failed to create output directory: {0}", e.Message);
							}
						}

						// A directory creation failure is only logged, and the save is still
						// attempted.
						string output = string.Format("{0}\\{1}.xml", packageFolder, it.Name);
						try
						{
							package.doc.Save(output);
						}
						catch (XmlException e)
						{
							LogException("Failed to save output file: {0}. {1}", output, e.Message);
						}
						catch (IOException e)
						{
							LogException("Failed to save output file: {0}. {1}", output, e.Message);
						}
						// The document is emptied, so the next item type's file holds only its own
						// items.
						package.root.RemoveAll();
						package.doc.RemoveAll();
					}

					// form data for remaining items
					xml.AppendChild(root);

					// create data directory if it doesn't exist
					//
					if (!Directory.Exists(dataFolder))
					{
						// create folder structure
						Directory.CreateDirectory(dataFolder);
					}
					

					// save result to file
					//
					try
					{
						xml.Save(dataFolder + it.Name + ".xml");
					}
					catch (XmlException e)
					{
						Log("Failed to save output file: " + e.Message);
					}
					
				}

				// The connection is also closed in finally, on an early return or an exception.
				conn.Close();
				Log("Export completed successfully.");
			}
			catch (Exception e)
			{
				LogException("Export failed: " + e.Message + "\n" + e.StackTrace);
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		/// <param name="connection">DB connection</param>
		/// <param name="it">ItemType</param>
		/// <returns>ICollection - collection of ItemData</returns>
		private ICollection GetItemsInPackage(SqlConnection connection, ItemType it, string package)
		{
			string query = @"SELECT pe.ELEMENT_ID FROM PACKAGEELEMENT AS pe 
                INNER JOIN PACKAGEGROUP AS pg 
                INNER JOIN PACKAGEDEFINITION AS pd 
                ON pg.SOURCE_ID = pd.ID ON pe.SOURCE_ID = pg.ID 
                INNER JOIN {0} AS it ON pe.ELEMENT_ID = it.config_id 
                WHERE (pd.NAME LIKE @package)";
			
			ArrayList allItems = new ArrayList();
			// form query

			SqlCommand com = new SqlCommand(String.Format(query, it.InstanceData), connection);
			com.Parameters.AddWithValue("@package", package);
			SqlDataReader dr = null;
			try
			{
				dr = com.ExecuteReader();

				while (dr.Read())
				{
					ItemData itData = new ItemData(it);
					itData["id"] = dr["ELEMENT_ID"];
					allItems.Add(itData);
				}
				dr.Close();
				Log(String.Format("{0} items of '{1}' ItemType from package '{2}' successfully loaded.", allItems.Count, it.Name, package));
			}
			catch (SqlException e)
			{
				if (dr != null)
					dr.Close();
				LogException("Failed to export items of the '{0}' itemtype of '{3}' package: {1} {2}", it.Name, e.Message, e.StackTrace, package);
			}

			return allItems;
		}

		private static void Log(LogLevel level, string format, params object[] args)
		{
			string msg = string.Format(format, args);
			LogManager.Log(msg, level);
		}

		private static void Log(string format, params object[] args)
		{
			Log(LogLevel.Medium, format, args);
		}

		private static void LogException(string format, params object[] args)
		{
			Log(LogLevel.Low, format, args);
		}

		private struct Package
		{
			public string Name;
			public ArrayList Items;
			public XmlDocument doc;
			public XmlNode root;

			public Package(string name, string rootNodeName)
			{
				this.Name = name;
				Items = new ArrayList();
				doc = new XmlDocument();
				root = doc.CreateNode(XmlNodeType.Element, rootNodeName, "");
			}
		}
	}
}
