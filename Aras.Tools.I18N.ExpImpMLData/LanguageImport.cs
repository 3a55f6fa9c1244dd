/*
 * Imports translated text from XML files in the data folder into SQL Server tables, one file per
 * item type named after the file. The constructor reads the configuration element: optional
 * database attributes that override the connection settings, a list of requested languages, and
 * item types with optional property filters. Import opens a connection and checks language
 * support. It then converts each file from spreadsheet XML into an export/Item/property tree, if
 * the file has one, and issues one parameterized UPDATE per item against current rows with that
 * config_id. A SQL error on one item is counted and logged, while any other error ends the run.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Text;
using System.Collections;
using System.Xml;
using System.IO;

namespace Aras.Tools.I18N.ExpImpMLData
{
	/// <summary>
	/// Performs data import to database from excel files.
	/// </summary>
	class LanguageImport
	{
		/// <summary>
		/// Keys are language codes and values are suffixes appended to property names to form
		/// column names; assigned in Import from Utils.GetSupportedLanguages.
		/// </summary>
		private Hashtable supportedLanguages;
		/// <summary>
		/// Maps each requested code to "_" plus the code, for example "fr" to "_fr"; passed by
		/// reference to GetSupportedLanguages.
		/// </summary>
		private Hashtable requestedLanguages;
		/// <summary>
		/// Maps an item type name to a list of lower-cased property names. An empty table lets
		/// every file through, and an empty list lets every property through.
		/// </summary>
		private Hashtable itForImport;
		
        /// <summary>
		/// Initialize import process.
		/// </summary>
		/// <param name="config">Configuration data for Import.</param>
        public LanguageImport(XmlElement config)
        {
            //initialize custom database attributes if any
            XmlElement dbNode = (XmlElement)config.SelectSingleNode("./database");
            // Each attribute of the database element becomes an override key, so attribute names
            // must match the keys Environment reads: db, server, login and pwd.
            if(dbNode != null)
            {
                Hashtable dbSettings = new Hashtable();
                foreach (XmlAttribute dbAttr in dbNode.Attributes)
                    dbSettings[dbAttr.Name] = dbAttr.Value;
                Environment.ApplyDbSettings(dbSettings);
            }
            else Log("There is no database specified in configuration file. Application configuration settings will be used.");
            
            //get requested languages
            requestedLanguages = new Hashtable();
            XmlElement languagesNode = (XmlElement)config.SelectSingleNode("languages");
            if (languagesNode != null)
            {
                // GetAttribute returns an empty string when the list attribute is absent, so a
                // missing list leaves the table empty.
                string requestedLangs = languagesNode.GetAttribute("list").ToLower();
                if (requestedLangs == String.Empty)
                    requestedLanguages = new Hashtable();
                else
                    foreach (string requestedLang in requestedLangs.Split(','))
                    {
                        string lng = requestedLang.Trim();
                        // For list="EN, fr" the code lower-cases and trims each entry, giving keys
                        // "en" and "fr" with values "_en" and "_fr".
                        requestedLanguages[lng] = "_" + lng;
                    }
            }

            //get restrictions for importing
            itForImport = new Hashtable();
            // The relative path matches only direct itemtype children of the configuration
            // element.
            foreach (XmlElement itNode in config.SelectNodes("itemtype"))
            {
                string itName = itNode.GetAttribute("name");
                XmlElement itProps = (XmlElement)itNode.SelectSingleNode("properties");
                ArrayList mlProps = new ArrayList();

                if (itProps != null)
                {
                    // Spaces are removed before splitting, so "Name, Label" becomes "name" and
                    // "label".
                    string requestedProps = itProps.GetAttribute("list").Trim().ToLower();
                    if (requestedProps != String.Empty)
                        mlProps = new ArrayList(requestedProps.Replace(" ", "").Split(','));
                }
                // An item type without a properties list still gets an empty list, which later
                // means all of its properties are imported; a repeated name replaces the earlier
                // entry.
                itForImport[itName] = mlProps;
            }
        }

        public void Import()
        {
            Log("Import started...");
            SqlConnection connection = null;
            try
            {
                //check input directory
                string inputFolder = Environment.DataFolder + Path.DirectorySeparatorChar;
                // This check runs before the connection opens, so a missing folder fails without
                // touching the database.
                if (!Directory.Exists(inputFolder))
                    throw new DirectoryNotFoundException("Input directory doesn't exists.");
                // Reads only .xml files directly in the folder; each file name without .xml is
                // taken as the item type name.
                string[] inputFileNames = Directory.GetFiles(inputFolder, "*.xml");

                //connect to SQL server
                Log("Connect to database {0}", Environment.DatabaseName);
                // The connection string is built here, after the constructor has applied any
                // database overrides, so those overrides are included.
                connection = new SqlConnection(Environment.DBConnectionString);
                connection.Open();

                //load multilingual information
                //NOTE: connection must be opened

                //verify that database supports latest multilingual model
                if (!Utils.CheckDatabaseForLanguageSupport(connection))
                {
                    // The return still passes through finally, which closes the connection.
                    LogException("Import failed.");
                    return;
                }
                //get supported and requested languages
                supportedLanguages = Utils.GetSupportedLanguages(connection, ref requestedLanguages);

                //import each ItemType separatly
                foreach (string fileName in inputFileNames)
                {
                    #region Import
                    //get corresponding ItemType instance_data table name
                    string itName = Path.GetFileName(fileName).Replace(".xml", "");
                    // Looks up the item type's data table; if no ITEMTYPE row matches, the file
                    // name itself is used as the table name.
                    string sqlQuery = "SELECT instance_data FROM ITEMTYPE WHERE name = @name";
                    SqlCommand command = new SqlCommand(sqlQuery, connection);
                    command.Parameters.AddWithValue("@name", itName);
                    // The reader must be closed before the next command runs on this connection,
                    // because a SqlConnection allows only one open reader by default.
                    SqlDataReader reader = command.ExecuteReader();
                    string itDataTableName = itName;
                    if (reader.Read())
                        itDataTableName = reader[0].ToString();
                    reader.Close();

                    // The filter is applied after the table lookup, so a file that is skipped
                    // still costs one query.
                    if ((itForImport.Keys.Count > 0) && !itForImport.ContainsKey(itName))
                        continue;

                    // Null when no item types were configured, and the property loop treats null
                    // the same as an empty list.
                    ArrayList translatedProperties = (ArrayList)itForImport[itName];

                    XmlDocument inputDoc = new XmlDocument();
                    inputDoc.Load(fileName);

                    // Finds a spreadsheet XML workbook by local names only, so any namespace
                    // works. A file without this path is used as loaded and must already be in
                    // export/Item form.
                    XmlNode xmlTable = inputDoc.SelectSingleNode("*[local-name() = 'Workbook']/*[local-name() = 'Worksheet']/*[local-name() = 'Table']");
                    if (xmlTable != null)
                    {
                        //Create new Document to store data in needed format
                        XmlDocument newInputDoc = new XmlDocument();
                        XmlNode root = newInputDoc.CreateNode(XmlNodeType.Element, "export", "");

                        newInputDoc.AppendChild(root);

                        StringCollection propertyNames = new StringCollection();
                        StringCollection attributeNames = new StringCollection();

                        // The cell count of the header row sets how many columns each data row is
                        // read with.
                        int propNums = xmlTable.SelectNodes("*[local-name() = 'Row'][position()=1]/*[local-name() = 'Cell']").Count;

                        // Header cells before the first "__name" become Item attributes; from
                        // "__name" on, each one names a property attribute. For headers
                        // keyed_name, config_id, __name, en, fr, attributeStart ends at 2 and
                        // attributeNames are __name, en and fr.
                        int attributeStart = 0;
                        // Find columns with properties
                        for (attributeStart = 0; attributeStart < propNums; attributeStart++)
                        {
                            string field = "*[local-name() = 'Row'][position()=1]/*[local-name() = 'Cell'][position()=" + (attributeStart + 1) + "]/*[local-name() = 'Data']";
                            string fieldText = xmlTable.SelectSingleNode(field).InnerText;
                            if (fieldText != "__name")
                                propertyNames.Add(fieldText);
                            else break;
                        }

                        // Get other columns as attributes for 'property' nodes
                        for (int j = attributeStart; j < propNums; j++)
                        {
                            string field = "*[local-name() = 'Row'][position()=1]/*[local-name() = 'Cell'][position()=" + (j + 1) + "]/*[local-name() = 'Data']";
                            attributeNames.Add(xmlTable.SelectSingleNode(field).InnerText);
                        }

                        // Every row after the header; adjacent rows with the same config_id are
                        // grouped into one Item, with one property element per row.
                        XmlNodeList rowList = xmlTable.SelectNodes("*[local-name() = 'Row'][position()!=1]");
                        // k is advanced inside the body, after the first row and in the grouping
                        // loop, so the loop header has no increment.
                        for (int k = 0; k < rowList.Count; )
                        {
                            XmlNode itemNode = newInputDoc.CreateNode(XmlNodeType.Element, "Item", "");
                            root.AppendChild(itemNode);
                            XmlNode rowNode = rowList[k];
                            XmlNodeList rowCells = rowNode.SelectNodes("*[local-name() = 'Cell']");

                            // Item attributes come only from the first row of a group; the rows
                            // that follow add only property elements.
                            for (int i = 0; i < attributeStart; i++)
                            {
                                XmlAttribute attr = newInputDoc.CreateAttribute("", propertyNames[i], "");
                                attr.Value = rowCells[i].InnerText;
                                itemNode.Attributes.Append(attr);
                            }

                            XmlNode child = newInputDoc.CreateNode(XmlNodeType.Element, "property", "");
                            for (int j = attributeStart; j < propNums; j++)
                            {
                                XmlAttribute attr = newInputDoc.CreateAttribute("", attributeNames[j - attributeStart], "");
                                // A spreadsheet omits empty cells at the end of a row; they read as empty.
                                attr.Value = j < rowCells.Count ? rowCells[j].InnerText : "";
                                child.Attributes.Append(attr);
                            }

                            itemNode.AppendChild(child);
                            k++;
                            if (k == rowList.Count)
                                break;

                            // The header must contain config_id before "__name"; its zero-based
                            // index plus one gives the XPath position.
                            string cellPath = "*[local-name() = 'Cell'][position()=" + (propertyNames.IndexOf("config_id") + 1) + "]/*[local-name() = 'Data']";

                            // Compares each following row's config_id with the current group. Rows
                            // with config_id A, A, B give one Item with two property elements and
                            // then a new Item for B, so only adjacent rows are grouped.
                            while (rowList[k].SelectSingleNode(cellPath).InnerText == rowCells[propertyNames.IndexOf("config_id")].InnerText)
                            {
                                rowCells = rowList[k].SelectNodes("*[local-name() = 'Cell']");
                                child = newInputDoc.CreateNode(XmlNodeType.Element, "property", "");
                                for (int j = attributeStart; j < propNums; j++)
                                {
                                    XmlAttribute attr = newInputDoc.CreateAttribute("", attributeNames[j - attributeStart], "");
                                    attr.Value = j < rowCells.Count ? rowCells[j].InnerText : "";
                                    child.Attributes.Append(attr);
                                }
                                itemNode.AppendChild(child);

                                k++;
                                // Leaving at the last row makes k equal rowList.Count, which also
                                // ends the outer loop.
                                if (k == rowList.Count)
                                    break;
                            }
                        }
                        // The converted tree replaces the loaded document, so the update loop
                        // below treats both input forms the same way.
                        inputDoc = newInputDoc;

                    }

                    StringBuilder sb = new StringBuilder();

                    //counters
                    int numOfUpdatedRows = 0;
                    int numOfFailedUpdates = 0;
                    int numOfSkippedItems = 0;

                    //iterate through items
                    foreach (XmlElement itemNode in inputDoc.SelectNodes("export/Item"))
                    {
                        //get config_id and keyed_name
                        string configId = itemNode.GetAttribute("config_id");
                        string keyedName = itemNode.GetAttribute("keyed_name");

                        // Identifiers are quoted with brackets, while every value is passed as a
                        // parameter.
                        sb = new StringBuilder("UPDATE " + QuoteIdentifier(itDataTableName) + " SET \n");
                        command = new SqlCommand();

                        //iterate through properties
                        foreach (XmlElement mlPropNode in itemNode.SelectNodes("property"))
                        {
                            string propName = mlPropNode.GetAttribute("__name");

                            // With a property filter, properties that are not listed are skipped.
                            if (translatedProperties != null && translatedProperties.Count > 0 && !translatedProperties.Contains(propName))
                                continue;
                            //iterate through all supported languages
                            foreach (string supportedLanguage in supportedLanguages.Keys)
                            {
                                // For example, "name" plus "_fr" gives the column "name_fr".
                                string mlPropertyName = propName + supportedLanguages[supportedLanguage];

                                // A language with no attribute leaves its column unchanged, an
                                // empty attribute sets the column to NULL, and any other text is
                                // bound as a parameter.
                                if (mlPropNode.HasAttribute(supportedLanguage))
                                    if (mlPropNode.GetAttribute(supportedLanguage) != "")
                                    {
                                        // Numbering by the current parameter count gives @p0, @p1
                                        // and so on, unique within the statement, because
                                        // @config_id is added only after this loop.
                                        string paramName = "@p" + command.Parameters.Count;
                                        sb.AppendFormat("{0} = {1}, ", QuoteIdentifier(mlPropertyName), paramName);
                                        command.Parameters.AddWithValue(paramName, mlPropNode.GetAttribute(supportedLanguage));
                                    }
                                    else
                                        sb.AppendFormat("{0} = NULL, ", QuoteIdentifier(mlPropertyName));

                            }
                        }
                        sqlQuery = sb.ToString();
                        // Removes the ", " left after the last assignment. If no column was added,
                        // it removes " \n" from "SET \n" instead, the statement then has no
                        // assignments, and the server's error is counted as a failed update below.
                        sqlQuery = sqlQuery.Substring(0, sqlQuery.Length - 2);
                        // Only current versions of the item are updated.
                        sqlQuery = sqlQuery + " WHERE config_id=@config_id and is_current = 1";

                        command.Parameters.AddWithValue("@config_id", configId);
                        command.CommandText = sqlQuery;
                        command.Connection = connection;

                        try
                        {
                            // More than one row can match a config_id; zero rows means the item is
                            // not in the database, and it is counted as skipped.
                            int rowCount = command.ExecuteNonQuery();
                            if (rowCount > 0)
                                numOfUpdatedRows += rowCount;
                            else
                            {
                                numOfSkippedItems++;
                                Log("Item with 'keyed_name' = '{0}' and 'config_id' = '{1}' not found in database.", keyedName, configId);
                            }
                        }
                        catch (SqlException ex)
                        {
                            // Only a SqlException is caught for each item, so that item is counted
                            // as failed and the loop goes on; any other exception ends the whole
                            // import through the outer catch.
                            LogException("{0} '{1}' item failed to updated: {2}", itName, keyedName, ex.Message);
                            numOfFailedUpdates++;
                        }
                    }

                    Log("{0} row(s) updated for '{1}' itemtype.", numOfUpdatedRows, itName);
                    if (numOfFailedUpdates > 0)
                        Log("Update failed for {0} item(s).", numOfFailedUpdates);
                    if (numOfSkippedItems > 0)
                        Log("Update skipped for {0} item(s).", numOfSkippedItems);
                    #endregion

                }
                // The connection is closed again in finally; closing a SqlConnection that is
                // already closed does nothing.
                connection.Close();
                Log("Import completed successfully.");
            }
            catch (Exception ex)
            {
                // A missing folder, an unreadable file or a failed connection is logged here with
                // its stack trace and not rethrown.
                LogException("Import failed: {0} {1}.",  ex.Message, ex.StackTrace);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }


        /// <summary>
        /// Encloses a SQL Server identifier in brackets.
        /// </summary>
        /// <param name="name">Table or column name.</param>
        /// <returns>Bracket-delimited identifier.</returns>
        private static string QuoteIdentifier(string name)
        {
            // Doubling closing brackets keeps a name whole; for example, a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Writes message into log file.
        /// </summary>
        /// <param name="level">Log level(messages weren't logged if log level of logger is less than one specified in parameter).</param>
        /// <param name="format">Message formatting string(in the format of .Net String.Format function).</param>
        /// <param name="args">Message arguments.</param>
        private static void Log(LogLevel level, string format, params object[] args)
        {
            // Messages go through String.Format, so literal braces in a message must be doubled.
            string msg = String.Format(format, args);
            LogManager.Log(msg, level);
        }

        /// <summary>
        /// Writes message into log file with LogLevel.Medium log level.
        /// </summary>
        /// <param name="format">Message formatting string(in the format of .Net String.Format function).</param>
        /// <param name="args">Message arguments.</param>
        private static void Log(string format, params object[] args)
        {
            Log(LogLevel.Medium, format, args);
        }

        /// <summary>
        /// Writes message into log file with LogLevel.Low log level.
        /// </summary>
        /// <param name="format">Message formatting string(in the format of .Net String.Format function).</param>
        /// <param name="args">Message arguments.</param>
        private static void LogException(string format, params object[] args)
        {
            // Failures are written at Low, whereas ordinary progress messages use Medium.
            Log(LogLevel.Low, format, args);
        }

	}
}
