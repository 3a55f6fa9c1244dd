/*
 * Runs a console tool that either exports package definitions from an Innovator server into a
 * directory tree or imports packages listed in a manifest file back into a server. Main parses the
 * arguments, prepares an appending log file, builds a CExpImp and calls ProcessExpImp, which
 * creates the request helper, logs in, runs ExportSolutions or ImportSolutions and then logs out.
 * Export reads every package definition from the server, keeps only those named in the manifest
 * when one exists, recreates each package's directory and writes its elements there. Import orders
 * the manifest's packages, applies each package's AML files item by item with a per-package
 * release status, and copies each package's temporary log into the main log.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;




namespace Aras.Tools.SolutionUpgrade.ConsoleUpgrade
{
	/// <summary>
	/// Holds one run's connection settings, paths and mode flags; the manifest object _mf is set by
	/// the constructor only for imports, and reqHelper is null until ProcessExpImp calls
	/// InitHelper.
	/// </summary>
	class CExpImp : ExportImportBase
	{
		private string strUrl=string.Empty;
		private string strPassword= string.Empty;
		private string strDataBase= string.Empty;
		private string strUserName= string.Empty;
		/// <summary>
		/// Absolute directory that package paths are resolved against on import and that package
		/// folders are written under on export.
		/// </summary>
		private string strPath2MfFileDir =string.Empty;
		/// <summary>
		/// Path of the manifest file, built from the given directory and manifest name.
		/// </summary>
		private string strPath2MfFile= string.Empty;
		/// <summary>
		/// Passed unchanged to PackageItem for every exported item.
		/// </summary>
		private string strLevel = string.Empty;
		/// <summary>
		/// Package definitions read from the server; on export FilterOutSolutionList removes
		/// entries from it in place before the export loop reads it.
		/// </summary>
		private XmlDocument SolutionConfigXml;
		/// <summary>
		/// True for export, false for import; Main passes the negation of its "import" flag.
		/// </summary>
		private bool bExport = true;
		private bool bVerboseMode;
		
		private string strReleaseName = string.Empty;
		private string strDescription = string.Empty;
		
		/// <summary>
		/// When set, each package's temporary log is attached on the server after the package is
		/// processed, provided a release-data call returned a non-empty value.
		/// </summary>
		private bool bSendToVault;
		/// <summary>
		/// Created once by InitHelper; every server call in this class goes through it, so it must
		/// exist before PreImport, ImportProc or ExportProc run.
		/// </summary>
		private CItemHelper reqHelper;
		/// <summary>
		/// In non-merge mode, "add" items that already exist on the server are skipped instead of
		/// applied.
		/// </summary>
		private bool bMergeSolution;
		/// <summary>
		/// In fast mode items are imported without the checking step first, and that step runs only
		/// after an import attempt fails.
		/// </summary>
		private bool bFastMode;

		/// <summary>
		/// Stores the settings, asks on the console for a directory when none was given, checks the
		/// inputs and, for import, loads the manifest; a SystemException raised here is rethrown as
		/// a CItemException carrying its message and stack trace.
		/// </summary>
		public CExpImp(bool bExp,string Url, string Password, string DataBase, string UserName, string Path2Mf, bool bMerge, bool bFast, bool bVerbose, string RelName, string Description,string strExPath2mf, bool bVault, string sLevel)
		{
			try
			{
				bExport = bExp;
				bMergeSolution = bMerge;
				// Appending the fixed server page here means the URL argument must be the
				// application root without a trailing page.
				strUrl = Url + "/Server/InnovatorServer.aspx";
				strPassword = Password;
				strDataBase = DataBase;
				strUserName = UserName;
				bFastMode = bFast;
				bVerboseMode = bVerbose;
				strReleaseName = RelName;
				strDescription = Description;
				bSendToVault = bVault;
				strLevel = sLevel;



				// Only a directory typed at the prompt is checked for existence here; a directory
				// passed in as an argument is used unchecked.
				if (Path2Mf == string.Empty)
				{
					if (bExport)
					{
						Console.WriteLine("Enter output directory: ");
					}
					else
					{
						Console.WriteLine("Enter directory where the manifest filel resides: ");
					}
					Path2Mf = Console.ReadLine();
					if (!Directory.Exists(Path2Mf))
					{
						throw (new CItemException(-1, "", string.Format("Specified directory '{0}' doesn't exist", Path2Mf), null));
					}
				}

				// With no manifest name given, "imports.mf" in the chosen directory is used.
				if (strExPath2mf == string.Empty)
				{
					strExPath2mf = "imports.mf";
				}
				strPath2MfFile = Path.Combine(Path2Mf, strExPath2mf);
				// Import cannot run without the manifest file, while export tolerates its absence
				// because FilterOutSolutionList then leaves every package in place.
				if (!bExport)
				{
					if (!File.Exists(strPath2MfFile))
					{
						throw (new CItemException(-1, "", string.Format("Manifest file '{0}' doesn't exist", strPath2MfFile), null));
					}
				}

				// On import the working directory is the manifest's own folder, which can differ
				// from Path2Mf: Path2Mf "C:\pkgs" with manifest name "sub\a.mf" gives the file
				// "C:\pkgs\sub\a.mf" and the directory "C:\pkgs\sub".
				if (!bExport)
				{
					DirectoryInfo dirManifest = Directory.GetParent(strPath2MfFile);
					strPath2MfFileDir = dirManifest.FullName;
					this._mf = new ManifestFile(strPath2MfFile);
				}
				else
				{
					// On export a relative directory is resolved against the current directory
					// here, so later path joins produce absolute paths.
					strPath2MfFileDir = Path.GetFullPath(Path2Mf);
				}
			}
			catch (SystemException ex)
			{
				throw (new CItemException(-1, ex.StackTrace, ex.Message, ex));
			}
		}

		/// <summary>
		/// Runs only when the manifest contains the core package: loads seven AML files from that
		/// package's folder and, for each whose root item already exists on the server by id and
		/// type, applies that AML before the main import.
		/// </summary>
		public void PreImport()
		{

			if (_mf.GetPackageNode("com.aras.innovator.core") == null)
			{
				// Without the core package in the manifest nothing is done.
				return;
			}



			// This call is outside the try below, so a path lookup failure reaches ImportSolutions
			// as a CItemException and ends the import with exit code 1.
			string strCore = this.GetSolutionPath("com.aras.innovator.core");

			XmlDocument dbUpgradeTypeDoc = new XmlDocument();
			XmlDocument dbUpgradeStDoc = new XmlDocument();
			XmlDocument formDBUpgradeDoc = new XmlDocument();
			XmlDocument itemTypeDBUpgradeDoc = new XmlDocument();
			XmlDocument varDoc = new XmlDocument();
			XmlDocument relPatchDoc = new XmlDocument();
			XmlDocument relLogDoc = new XmlDocument();

			try
			{
				// Paths are built with backslashes, so these files are expected in the Windows
				// folder layout of the core package.
				dbUpgradeTypeDoc.Load(strCore + "\\Lists\\DBUpgradeType.xml");
				dbUpgradeStDoc.Load(strCore + "\\Lists\\DBUpgadeStatus.xml");
				formDBUpgradeDoc.Load(strCore + "\\Forms\\DatabaseUpgrade.xml");
				itemTypeDBUpgradeDoc.Load(strCore + "\\ItemTypes\\DatabaseUpgrade.xml");
				varDoc.Load(strCore + "\\Variables\\Logon Allowed To.xml");
				relPatchDoc.Load(strCore + "\\RelationshipTypes\\DatabaseUpgradePatch.xml");
				relLogDoc.Load(strCore + "\\RelationshipTypes\\DatabaseUpgradeLogFile.xml");

				// Each document's root AML/Item supplies the id and type used for the existence
				// check; a document without that node makes SelectSingleNode return null and the
				// .Value access throw.
				string id = dbUpgradeTypeDoc.SelectSingleNode("AML/Item/@id").Value;
				string type = dbUpgradeTypeDoc.SelectSingleNode("AML/Item/@type").Value;
				// Documents whose item is not yet on the server are not applied here.
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(dbUpgradeTypeDoc.OuterXml);
				}

				id = dbUpgradeStDoc.SelectSingleNode("AML/Item/@id").Value;
				type = dbUpgradeStDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(dbUpgradeStDoc.OuterXml);
				}


				id = formDBUpgradeDoc.SelectSingleNode("AML/Item/@id").Value;
				type = formDBUpgradeDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(formDBUpgradeDoc.OuterXml);
				}

				id = itemTypeDBUpgradeDoc.SelectSingleNode("AML/Item/@id").Value;
				type = itemTypeDBUpgradeDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(itemTypeDBUpgradeDoc.OuterXml);
				}


				id = varDoc.SelectSingleNode("AML/Item/@id").Value;
				type = varDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(varDoc.OuterXml);
				}


				id = relPatchDoc.SelectSingleNode("AML/Item/@id").Value;
				type = relPatchDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(relPatchDoc.OuterXml);
				}



				id = relLogDoc.SelectSingleNode("AML/Item/@id").Value;
				type = relLogDoc.SelectSingleNode("AML/Item/@type").Value;
				if (this.reqHelper.ItemExistById(id, type))
				{
					this.reqHelper.applyAML(relLogDoc.OuterXml);
				}


			}
			catch (SystemException)
			{ }
			catch (CItemException)
			{ }

			return;
		}

		/// <summary>
		/// Imports the manifest's packages in dependency order, one at a time, each with its own
		/// temporary log; returns 1 as soon as a package fails or a CItemException escapes the
		/// setup steps, otherwise 0.
		/// </summary>
		private int ImportSolutions(System.IO.StreamWriter logWriter)
		{
			try
			{

				logWriter.WriteLine("Start of importing packages");
				ArrayList packages = new ArrayList();
				// The definitions fetched here are used by GetPackageNamesInImportOrder when
				// ordering the packages, and must be read after the helper has logged in.
				SolutionConfigXml = GetPackageDef2XML();
				this.PreImport();

				ArrayList alErrors = new ArrayList();
				// Ordering problems are only written to the log; the import continues with
				// whatever order was returned.
				ICollection packages2Process = _mf.GetPackageNamesInImportOrder(this._mf.GetAllPackageNames(), SolutionConfigXml, alErrors);
				if (alErrors.Count > 0)
				{
					foreach (string sError in alErrors)
					{
						logWriter.WriteLine(sError);
					}

				}
				foreach (string item in packages2Process)
				{


					// The temporary log sits in the current directory as "<package>_log.txt" and
					// is overwritten if it already exists.
					string logFileNameTemp = System.Environment.CurrentDirectory + "\\" + item + "_log.txt";
					StreamWriter swTemp = new StreamWriter(logFileNameTemp, false);
					bool isErr = false;
					string strLogFileStatus = string.Empty;
					try
					{
						swTemp.WriteLine("start of execution : " + DateTime.Now.ToString());
						swTemp.WriteLine("Set \"Root\" value  for \"Logon Allowed To\" variable");
						// The logon variable is set to "Root" before the package and back to
						// "World" afterwards; both failure handlers also try to restore "World".
						reqHelper.LogonAllowedTo("Root");
						swTemp.WriteLine("Updating " + item + " to 'inprogress' release status");
						// Status codes used here are 0 before import, 1 after success and 2 after
						// failure, matching the log messages; the returned string is kept as the
						// target for attaching the log file.
						strLogFileStatus = this.reqHelper.WriteReleaseData(item, 0, strReleaseName, strDescription);


						ImportProc(item, swTemp);
						swTemp.WriteLine("Set \"World\" value  for \"Logon Allowed To\" variable");
						reqHelper.LogonAllowedTo("World");
						swTemp.WriteLine("Updating " + item + " to success release status");
						strLogFileStatus = this.reqHelper.WriteReleaseData(item, 1, strReleaseName, strDescription);
					}
					catch (SystemException ex)
					{
						isErr = true;
						swTemp.WriteLine("          ****ErrorMessage****");
						swTemp.WriteLine("       " + ex.Message);
						swTemp.WriteLine("          ********************");
						Console.Write("\n      ******Error message******");
						Console.Write("\n" + ex.Message);
						Console.Write("\n      ************************");
						try
						{
							swTemp.WriteLine("Updating " + item + " to failed release status");
							strLogFileStatus = this.reqHelper.WriteReleaseData(item, 2, strReleaseName, strDescription);
							swTemp.WriteLine("Set \"World\" value  for \"Logon Allowed To\" variable");
							reqHelper.LogonAllowedTo("World");
						}
						catch (CItemException e)
						{
							logError(e, swTemp, false);
						}


					}
					catch (CItemException e)
					{
						isErr = true;
						logError(e, swTemp, true);

						try
						{
							swTemp.WriteLine("Updating " + item + " to failed release status");
							strLogFileStatus = this.reqHelper.WriteReleaseData(item, 2, strReleaseName, strDescription);

							swTemp.WriteLine("Set \"World\" value  for \"Logon Allowed To\" variable");
							reqHelper.LogonAllowedTo("World");
						}
						catch (CItemException ex)
						{
							logError(ex, swTemp, false);
						}
						
					}

					finally
					{
						// The temporary log must be closed before it is read back, copied into the
						// main log and attached, and it is deleted only after that.
						swTemp.WriteLine("end of execution : " + DateTime.Now.ToString());
						swTemp.Close();
						StreamReader srLog = new StreamReader(logFileNameTemp);
						logWriter.Write(srLog.ReadToEnd());
						srLog.Close();

						// strLogFileStatus holds the value from the last release-data call that
						// returned, so a run where every such call threw attaches nothing.
						if (strLogFileStatus != string.Empty && this.bSendToVault)
						{

							try
							{
								if (bVerboseMode)
								{
									Console.Write("\nSending the log file to Vault Server");
								}
								logWriter.WriteLine("Sending the log file to Vault Server");



								CFileLoader fl = new CFileLoader(this.reqHelper);
								fl.AttachLogFile(strLogFileStatus, logFileNameTemp);

								if (bVerboseMode)
								{
									Console.Write("\nLog file was sent successfully to Vault Server");
								}
								logWriter.WriteLine("Log file was sent successfully to Vault Server");


							}
							catch (CItemException ex)
							{
								logError(ex, logWriter, false);
							}
						}
						File.Delete(logFileNameTemp);
					}

					// The first failed package stops the loop, so later packages in the order are
					// not imported.
					if (isErr)
					{
						return 1;
					}

				}

			}
			catch (CItemException ex)
			{
				// Catches CItemExceptions from fetching definitions, PreImport's path lookup or
				// ordering; a SystemException here is not caught and reaches Main.
				logError(ex, logWriter, true);
				return 1;
			}

			return 0;
		}

		/// <summary>
		/// Resolves a package's folder relative to the manifest directory.
		/// </summary>
		private string GetSolutionPath(string packageName)
		{
			try
			{
				return base.GetPackagePath(packageName, strPath2MfFileDir);
			}
			catch (Exception e)
			{
				// The original message is kept as the prefix and the exception is chained as the
				// inner exception, as a CItemException so the import's handlers record the failure.
				throw new CItemException(-1, e.StackTrace, e.Message + "Unable to detemine path to " + packageName + ".", e);
			}
		}

		/// <summary>
		/// Creates the helper and logs in before the try, so logout runs only when login succeeded;
		/// returns the exit code from the export or import.
		/// </summary>
		public int ProcessExpImp(System.IO.StreamWriter logWriter)
		{

			InitHelper();
			reqHelper.login();
			try
			{
				if (this.bExport)
				{
					return (ExportSolutions(logWriter));
				}
				else
				{
					return (ImportSolutions(logWriter));
				}
			}
			finally
			{
				this.reqHelper.logout();
			}
		}

		/// <summary>
		/// Reads every "*.xml" file in each immediate subfolder of the package folder, tags each
		/// root Item with its file name, merges them into one AML document, runs build.xsl over it
		/// and applies the resulting items one by one, recording imported items in the package
		/// definition.
		/// </summary>
		private void ImportProc(string solutionName, System.IO.StreamWriter logWriter)
		{
			if (bMergeSolution)
			{
				Console.Write("\n       ****Import with merge option " + solutionName + "****");
				logWriter.WriteLine("       ****Import with merge option " + solutionName + "****");
			}
			else
			{
				Console.Write("\n       ****Import   " + solutionName + "****");
				logWriter.WriteLine("      ****Import   " + solutionName + "****");
			}

			string xmlAML = string.Empty;

			string path2Solution = GetSolutionPath(solutionName);
			string[] solutionDirs = null;
			try
			{
				// Only immediate subfolders are listed, so XML files lying directly in the package
				// folder are not read.
				solutionDirs = Directory.GetDirectories(path2Solution);
			}
			catch (SystemException sysException)
			{
				throw (new CItemException(-1, sysException.StackTrace, sysException.Message + " Unable to get solutions files by path in .mf file " + path2Solution, sysException));

			}
			CPackageDefManager packageDefManager;
			// The package definition manager receives the manifest's dependency information before
			// any item is applied.
			packageDefManager = new CPackageDefManager(this.reqHelper, solutionName, true);


			ArrayList alErrors = new ArrayList();

			// Dependency problems are logged as warnings only and do not stop the import.
			packageDefManager.AddDependencyInfo(this._mf.GetDependsOnInfo(solutionName), alErrors);
			if (alErrors.Count > 0)
			{
				foreach (string sError in alErrors)
				{
					logWriter.WriteLine("WARNING (importing '{0}' package): {1}", solutionName, sError);
				}
			}
			if (bVerboseMode)
			{
				Console.Write("\nBuilding  solution");
			}

			string path2file = string.Empty;

			try
			{
				foreach (string solutionDir in solutionDirs)
				{
					string[] files = Directory.GetFiles(solutionDir, "*.xml");

					foreach (string file in files)
					{
						path2file = file;
						XmlDocument amlFile = new XmlDocument();
						amlFile.Load(file);
						string tempKeyName = Path.GetFileName(file);
						// Removes the dot and the three characters after it, so "Part Form.xml"
						// gives "Part Form".
						tempKeyName = tempKeyName.Remove(tempKeyName.LastIndexOf("."), 4);
						// Only the first AML/Item of each file gets the tempKeyName attribute,
						// which later serves as the keyed name in logs and in the package
						// definition.
						XmlNode tempKeyNameNode = amlFile.SelectSingleNode("AML/Item");
						XmlAttribute att = amlFile.CreateAttribute("tempKeyName");
						att.Value = tempKeyName;
						tempKeyNameNode.Attributes.SetNamedItem(att);
						// Each file's whole document is appended as text, and the pieces are
						// wrapped in one AML element below before being parsed.
						xmlAML += amlFile.OuterXml;
					}
				}
			}
			catch (SystemException sysException)
			{

				throw (new CItemException(-1, sysException.StackTrace, sysException.Message + " Unable to load  " + path2file, sysException));
			}

			XmlDocument doc = null;
			XmlNodeList nodes = null;

			try
			{
				doc = new XmlDocument();
				doc.LoadXml("<AML>" + xmlAML + "</AML>");
				// The items to apply are read from doc after the transform, so the order and
				// content of AML/Item nodes here decide what is imported and in which order.
				CItemHelper.ApplyXsl(doc, "build.xsl");
				nodes = doc.SelectNodes("AML/Item");
			}
			catch (SystemException sysException)
			{
				throw (new CItemException(-1, sysException.StackTrace, sysException.Message + " build.xsl error", sysException));
			}

			// Used only as the total in verbose progress lines; the running index counts
			// importable "add" items, so the two counts need not match.
			XmlNodeList xnlAddItems = doc.SelectNodes("AML/Item[@action='add' and @type!='Member' and @type!='Server Event']");

			int nTotalCount = xnlAddItems.Count;
			int index = 0;
			bool isSqlProcessed = false;
			if (!bVerboseMode)
			{
				Console.WriteLine();
			}
			DelayedResolutionManager delayedReferenceResolution = new DelayedResolutionManager();
			foreach (XmlNode constructedAML in nodes)
			{
				// doGetItem="0" is added to the node in doc before it is copied, so both the copy
				// and the node passed to doesItemAlreadyExist carry it.
				XmlAttribute doGetItemAtt = doc.CreateAttribute("doGetItem");
				doGetItemAtt.Value = "0";
				constructedAML.Attributes.Append(doGetItemAtt);

				XmlDocument itemDoc = new XmlDocument();
				// tempKeyName is removed from this copy only; constructedAML in doc still has it
				// when it is passed to doesItemAlreadyExist.
				itemDoc.LoadXml(constructedAML.OuterXml);

				string id = string.Empty;
				string type = string.Empty;
				string action = string.Empty;
				string keyedName = string.Empty;
				string logText = string.Empty;
				XmlNode itemNode = itemDoc.SelectSingleNode("Item");
				action = itemNode.Attributes.GetNamedItem("action") != null ? itemNode.Attributes.GetNamedItem("action").Value : string.Empty;
				id = itemNode.Attributes.GetNamedItem("id") != null ? itemNode.Attributes.GetNamedItem("id").Value : string.Empty;
				type = itemNode.Attributes.GetNamedItem("type") != null ? itemNode.Attributes.GetNamedItem("type").Value : string.Empty;
				keyedName = itemNode.Attributes.GetNamedItem("tempKeyName") != null ? itemNode.Attributes.GetNamedItem("tempKeyName").InnerText : "";
				if (itemNode.Attributes.GetNamedItem("tempKeyName") != null)
				{
					itemNode.Attributes.RemoveNamedItem("tempKeyName");
				}
				// Empty id, keyed name or type parts shrink to a single space in the log line.
				string wkeyedName = keyedName != string.Empty ? "  keyed_name : " + keyedName + "  " : " ";
				string wid = id != string.Empty ? "  id : " + id + "  " : " ";
				string wtype = type != string.Empty ? "  type : " + type + "  " : " ";
				logText = wid + wkeyedName + wtype;

				logWriter.WriteLine("Processing (" + action + ") " + logText);

				if (action.Equals("add"))
				{
					if (ExportImportBase.IsImportableType(type))
					{
						++index;
						if (bVerboseMode)
						{
							Console.Write("\nImporting " + keyedName + "  type " + type + "   " + index.ToString() + "  of  " + nTotalCount.ToString());
						}
						else
						{
							Console.Write(".");
							// Non-verbose progress prints one dot per importable add item and
							// starts a new line every 60 dots.
							if (index % 60 == 0) Console.Write("\n");
						}
					}
				}
				else
				{
					if (bVerboseMode)
					{
						Console.Write("\nPost actions");
					}
				}

				// Delete actions are never checked; in fast mode nothing is checked up front.
				bool needChecking = !bFastMode && action != "delete";

				// In non-merge mode an existing "add" item is logged as skipped and not applied,
				// but it is still added to the package definition below.
				if (!bMergeSolution && action.Equals("add") && this.reqHelper.doesItemAlreadyExist(constructedAML, null))
				{
					logWriter.WriteLine("Item successfully skipped " + logText);
				}
				else
				{
					// The first SQL item of the package triggers one deletion of all SQL items in
					// the transformed list before anything of type SQL is applied; isSqlProcessed
					// keeps it from repeating.
					if (type.ToLower().Trim() == "sql" && !isSqlProcessed)
					{
						logWriter.WriteLine("##### Delete SQL Items of the package '" + solutionName + "' from the database #####");
						this.reqHelper.deleteSQLItems(nodes);
						isSqlProcessed = true;
						logWriter.WriteLine("##### Done deleting SQL Items of the package '" + solutionName + "' from the database #####");
					}

					// The same delayed-resolution manager is passed for every item and its pending
					// work is executed once after the loop.
					this.reqHelper.DoChecking(delayedReferenceResolution, itemDoc, logWriter, needChecking);

					try
					{
						this.reqHelper.doImport(itemDoc, bMergeSolution);
					}
					catch (CItemException e)
					{
						if (needChecking)
						{
							throw e;
						}
						else
						{
							try
							{
								this.reqHelper.DoChecking(delayedReferenceResolution, itemDoc, logWriter, true);
							}
							catch (CItemException)
							{
								throw e;
							}
							this.reqHelper.doImport(itemDoc, bMergeSolution);
						}
					}


					// The id is read again from the item after the import so that any id present
					// on it then is the one recorded in the package definition.
					id = itemNode.Attributes.GetNamedItem("id") != null ? itemNode.Attributes.GetNamedItem("id").Value : string.Empty;

					logWriter.WriteLine("Item successfully applied(" + action + ") " + logText);
				}

				if (action == "add")
				{
					if (ExportImportBase.IsImportableType(type))
					{
						string itemTypeLabel = this.reqHelper.GetLabelOfItemType(type);
						logWriter.WriteLine("Adding item in packdefinition  id  " + id + " type " + type);

						// Versionable items are recorded by config_id rather than by the id of the
						// imported version.
						if (this.reqHelper.IsVersionable(type))
						{
							logWriter.WriteLine("Getting config_id  of versionable item  id  " + id + " type " + type);
							id = this.reqHelper.GetConfigId(id, type);
						}

						// A false result means the element was already in the package definition,
						// which is logged rather than treated as an error.
						if (packageDefManager.addElement2Group(keyedName, type, itemTypeLabel, id))
						{
							logWriter.WriteLine("Item successfully added in packdefinition  id  " + id + " type " + type);
						}
						else
						{
							logWriter.WriteLine("Item already exist in packdefinition  id  " + id + " type " + type);
						}
					}
				}
			}

			Console.WriteLine("\nDelayed resolution of unresolved references ...");
			// Runs after all items of the package are applied, so references can point to items
			// that appear later in the list.
			delayedReferenceResolution.ExecuteDelayedResolution(reqHelper, logWriter);

			Console.Write("\ncompleted");
			logWriter.WriteLine("completed");
		}

		/// <summary>
		/// Removes from SolutionConfigXml every package definition whose name has no matching
		/// package element in the manifest; with no manifest file, all definitions stay.
		/// </summary>
		private void FilterOutSolutionList()
		{
			if (File.Exists(strPath2MfFile) == false)
			{
				//do nothing
				return;
			}


			XmlDocument xmlManifestDoc = new XmlDocument();
			xmlManifestDoc.Load(strPath2MfFile);
			// Names are collected first and removed in a second loop so the node list is not
			// changed while it is being read.
			ArrayList alSolutionForRemove = new ArrayList();

			XmlNodeList xnlPackageName = SolutionConfigXml.SelectNodes("//Item[@type='PackageDefinition']/name");

			foreach (XmlElement xePackageName in xnlPackageName)
			{
				string pName = xePackageName.InnerText;

				string pParentNodexPath = string.Format("//package[@name='{0}']", pName);
				if (xmlManifestDoc.SelectSingleNode(pParentNodexPath) == null)
				{
					alSolutionForRemove.Add(pName);
				}

			}

			foreach (string solution in alSolutionForRemove)
			{
				string pChildNodexPath = string.Format("//Item[@type='PackageDefinition'][name='{0}']", solution);
				XmlNode xnSolutionForRemove = SolutionConfigXml.SelectSingleNode(pChildNodexPath);
				XmlNode xnParent = xnSolutionForRemove.ParentNode;
				xnParent.RemoveChild(xnSolutionForRemove);
			}

		}

		/// <summary>
		/// Exports every package definition left after filtering into its own freshly recreated
		/// folder; returns 1 if a CItemException escapes, 0 otherwise, including when the server
		/// has no package definitions.
		/// </summary>
		private int ExportSolutions(System.IO.StreamWriter logWriter)
		{


			try
			{
				logWriter.WriteLine("Start of exporting packages");
				SolutionConfigXml = GetPackageDef2XML();
				if (SolutionConfigXml == null)
				{
					logWriter.WriteLine("**** There is no package definitions in the database ****");
					return 0;
				}
				FilterOutSolutionList();
				XmlNodeList xnlSolutions = SolutionConfigXml.SelectNodes(".//Item[@type='PackageDefinition']/name");
				foreach (XmlNode xSolutionName in xnlSolutions)
				{

					string strProjectName = xSolutionName.InnerText;
					// Keyed by element_id, so an element listed in several groups of one package
					// is exported once, with the last group's entry kept.
					Hashtable exportElements = new Hashtable();
					XmlNodeList xelPackageElements = SolutionConfigXml.SelectNodes(".//Item[@type='PackageDefinition' and name='" + strProjectName + "' ]/Relationships/Item[@type='PackageGroup']/name");
					foreach (XmlNode xelPackage in xelPackageElements)
					{
						string pName = xelPackage.InnerText;
						XmlNodeList xelNodes = SolutionConfigXml.SelectNodes(".//Item[@type='PackageDefinition' and name='" + strProjectName +
							"']/Relationships/Item[@type='PackageGroup' and name='" + pName + "']/Relationships/Item[@type='PackageElement']");
						foreach (XmlNode el in xelNodes)
						{
							string element_id = el.SelectSingleNode("element_id").InnerText;
							string element_name = el.SelectSingleNode("name").InnerText;
							string element_type = el.SelectSingleNode("element_type").InnerText;
							ExportItem it = new ExportItem(element_name, element_id, element_type);
							exportElements[element_id] = it;
						}
					}
					string dir2Import = string.Empty;
					string dirName = string.Empty;
					// Packages for which IsCorePackage is true get a folder per dot-separated
					// part: "com.aras.innovator.core" becomes "com\aras\innovator\core".
					if (ExportImportBase.IsCorePackage(strProjectName))
					{
						dirName = strProjectName.Replace(".", "\\");
					}
					else
					{
						// Other packages use the last dot-separated part plus "Import": "my.pkg"
						// becomes "pkg\Import", and a name without dots is used whole.
						Regex r = new Regex(@"([^\.]+)$", RegexOptions.IgnoreCase);
						Match m = r.Match(strProjectName);
						string prefix = m.Groups[1].ToString();
						dirName = prefix + "\\Import";

					}

					dir2Import = this.strPath2MfFileDir + "\\" + dirName;


					// remove directory to delete old files 
					if (Directory.Exists(dir2Import))
					{
						// Whatever was in the folder before is lost, even if the export later
						// fails.
						Directory.Delete(dir2Import, true);
					}
					Directory.CreateDirectory(dir2Import);

					ExportProc(dir2Import, exportElements, strProjectName, logWriter);

				}
			}
			catch (CItemException ex)
			{
				logError(ex, logWriter, true);
				return 1;
			}

			return 0;
		}

		/// <summary>
		/// Exports each collected element into dir2Import through PackageItem, printing progress,
		/// then writes to the log every entry left in removedRef.
		/// </summary>
		private void ExportProc(string dir2Import, Hashtable exportElements, string solutionName, System.IO.StreamWriter logWriter)
		{
			logWriter.WriteLine("         ****Export  " + solutionName + "****");
			Console.Write("\n         ****Export  " + solutionName + "****");

			// The index starts at 1 so progress reads "1 of n" up to "n of n"; the order follows
			// Hashtable enumeration and is not fixed.
			int index = 1;
			int n = exportElements.Count;
			IDictionaryEnumerator myEnumerator = exportElements.GetEnumerator();
			// The helper's target folder is set once before the loop, so every item of this
			// package goes into dir2Import.
			reqHelper.SetFolder(dir2Import);



			// Shared across all items of the package and reported once after the loop.
			Hashtable removedRef = new Hashtable();

			string sProgressText= string.Empty;

			if (!bVerboseMode)
			{
				Console.WriteLine();
			}

			while (myEnumerator.MoveNext())
			{
				ExportItem exportItem = (ExportItem)myEnumerator.Value;

				sProgressText = "\nExporting  " + exportItem.keyedName
								+ "    type " + exportItem.typeName + "    " + index + " of " + n;
				logWriter.WriteLine("Exporting  id:" + exportItem.idName + "  keyed_name: " + exportItem.keyedName + " type: " + exportItem.typeName);

				if (bVerboseMode)
				{
					Console.Write(sProgressText);
				}
				else
				{
					Console.Write(".");
					if (index % 60 == 0) Console.Write("\n");
				}


				reqHelper.PackageItem(exportItem, solutionName, this.strLevel, removedRef);

				logWriter.WriteLine("Item id :" + exportItem.idName + "  keyed_name : " + exportItem.keyedName + "   type : " + exportItem.typeName + " successfully exported");
				index++;
			}
			Console.Write("\ncompleted");

			if (removedRef.Count > 0)
			{
				foreach (RemovedReference rr in removedRef.Values)
				{
					logWriter.WriteLine("\n --- REMOVED REFERENCE ---");
					logWriter.WriteLine("From:\t{0}", rr.From);
					logWriter.WriteLine("To:\t{0}", rr.To);
					logWriter.WriteLine("Reason:\t{0}", rr.Reason);
				}
			}

            logWriter.WriteLine("completed");
        }

		/// <summary>
		/// Needs the helper to be created and logged in first.
		/// </summary>
		private XmlDocument GetPackageDef2XML()
		{
			return this.reqHelper.getSolutions();
		}

		/// <summary>
		/// Strips one pair of surrounding single quotes: "'my db'" becomes "my db"; the argument
		/// regex guarantees callers pass at least one character.
		/// </summary>
		private static String RemoveQuotes(String strParam)
		{
			if (strParam[0] == '\'' && strParam[strParam.Length - 1] == '\'')
			{
				strParam = strParam.Remove(0, 1);
				strParam = strParam.Remove(strParam.Length - 1, 1);
			}

			return strParam;
		}

		/// <summary>
		/// Creates the helper only on the first call, so later calls reuse the same session object.
		/// </summary>
		private void InitHelper()
		{
			if (reqHelper == null)
			{
				reqHelper = new CItemHelper(strUrl,
										  strPassword,
										  strDataBase,
										  strUserName,
										  null);

			}
		}

		/// <summary>
		/// Entry point: parses arguments, prepares the log, validates required values and runs the
		/// export or import; returns 0 on success and 1 on any error or bad argument.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			string server = string.Empty;
			string database = string.Empty;
			string userName = string.Empty;
			string password = string.Empty;
			string path2file = string.Empty;
			bool bImport = false;
			bool bMerge = false;
			bool fastmode = false;
			bool verbose = false;
			bool bVault = false;

			string strLog = string.Empty;
			string strRelName = string.Empty;
			string strDescription = string.Empty;
			string strMfFilePath = string.Empty;
			string sQueryLevel = string.Empty;
			
			#region parsing params
			try
			{
				// Fewer than four arguments prints the usage text and exits with 1.
				if (args.Length < 4)
				{
					Console.WriteLine("\n\nRequired Parameters : \n");
					Console.WriteLine("\tserver=url       server's URL (e.g. server=http://localhost/Innovator)");
					Console.WriteLine("\tdatabase=db      database's name (e.g. database=dbWithoutSolution)");
					Console.WriteLine("\tlogin=uname      user's login (e.g. login=root)");
					Console.WriteLine("\t                 NOTE: login must have root or admin privileges");
					Console.WriteLine("\tpassword=pw      user's password (e.g. password=xxxx )  ");
					Console.WriteLine("\trelease=rel      release's name (used by import only:");
					Console.WriteLine("\t                 e.g. release=rel7.2)");
					Console.WriteLine("\n\nOptional Parameters  : \n");
					Console.WriteLine("\timport           import or export  (by default export)");
					Console.WriteLine("\tdir=d1           export: output directory and location of the manifest");
					Console.WriteLine("\t                         file (only package names are used; if manifest");
					Console.WriteLine("\t                         file is absent all package from the database");
					Console.WriteLine("\t                         are exported)");
					Console.WriteLine("\t                 import: location of the manifest file");
					Console.WriteLine("\t                 NOTE: the specified path must exist. If the parameter");
					Console.WriteLine("\t                        is not specified at all, user is prompted for");
					Console.WriteLine("\t                        the path");
					Console.WriteLine("\tmfFile=name      name of the manifest file; if not specified");
					Console.WriteLine("\t                 \'imports.mf\' is used");
					Console.WriteLine("\tmerge            used by import only  (\'non-merge\' mode by default)");
					Console.WriteLine("\tfastmode         used by import only  (by default uses thorough mode ");
					Console.WriteLine("\t                 that provides more through verification of the ");
					Console.WriteLine("\t                 applied AML)");
					Console.WriteLine("\tverbose          more information during processing");
					Console.WriteLine("\t                 (default: non-verbose)");
					Console.WriteLine("\tlog=logpath      full path to the log file. If specified file already");
					Console.WriteLine("\t                 exists it's appended. ");
					Console.WriteLine("\tvlog             save the resulting log file on the vault");
					Console.WriteLine("\t                 (don't save if the argument wasn't specified)");
					Console.WriteLine("\tdescription=desc release description used by import only");
					Console.WriteLine("\t                 (e.g description=\"foxwords\")");
					Console.WriteLine("\tlevel=n          request attribute 'level' that is used for ");
					Console.WriteLine("\t                 non-dictionary item types (used by export only)");
					Console.WriteLine("\t                 default: level=1");
					return 1;
				}

				for (int i = 0; i < args.Length; i++)
				{

					bool bInParm = false;
					// Both groups are greedy, so the name ends at the last "=": "password=a=b"
					// yields the name "password=a", which is rejected as unrecognized.
					Regex r = new Regex(@"^(.+)=(.+)$", RegexOptions.IgnoreCase);
					Match m = r.Match(args[i]);
					String strParam = m.Groups[1].ToString();
					// An empty whole match means the argument has no "=" and is tested against the
					// bare keywords instead; names and keywords are compared case-insensitively.
					if (m.Groups[0].ToString() != string.Empty)
					{
						if (strParam.ToUpper() == "DATABASE")
						{
							database = m.Groups[2].ToString();
							database = RemoveQuotes(database);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "LOGIN")
						{
							userName = m.Groups[2].ToString();
							userName = RemoveQuotes(userName);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "PASSWORD")
						{
							password = m.Groups[2].ToString();
							password = RemoveQuotes(password);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "SERVER")
						{
							server = m.Groups[2].ToString();
							server = RemoveQuotes(server);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "DIR")
						{
							path2file = m.Groups[2].ToString();
							path2file = RemoveQuotes(path2file);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "LOG")
						{

							strLog = m.Groups[2].ToString();
							strLog = RemoveQuotes(strLog);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "RELEASE")
						{

							strRelName = m.Groups[2].ToString();
							strRelName = RemoveQuotes(strRelName);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "DESCRIPTION")
						{
							strDescription = m.Groups[2].ToString();
							strDescription = RemoveQuotes(strDescription);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "MFFILE")
						{
							strMfFilePath = m.Groups[2].ToString();
							strMfFilePath = RemoveQuotes(strMfFilePath);
							bInParm = true;
						}
						else if (strParam.ToUpper() == "LEVEL")
						{
							sQueryLevel = RemoveQuotes(m.Groups[2].ToString());
							bInParm = true;
						}

					}
					else if (args[i].ToUpper() == "IMPORT")
					{
						bImport = true;
						bInParm = true;
					}
					else if (args[i].ToUpper() == "MERGE")
					{
						bMerge = true;
						bInParm = true;
					}
					else if (args[i].ToUpper() == "FASTMODE")
					{
						fastmode = true;
						bInParm = true;
					}
					else if (args[i].ToUpper() == "VERBOSE")
					{
						verbose = true;
						bInParm = true;
					}

					else if (args[i].ToUpper() == "VLOG")
					{
						bVault = true;
						bInParm = true;
					}

					// The first unrecognized argument stops parsing and the program exits with 1.
					if (!bInParm)
					{
						if (m.Groups[0].ToString() == string.Empty)
						{
							Console.Write("\nunrecognized option " + args[i]);
						}
						else
						{
							Console.Write("\nunrecognized option " + strParam);
						}
						return 1;
					}
				}
			}
			catch (SystemException ex)
			{
				Console.Write("\n    ****ErrorMessage****\r\n" + ex.Message + " Unable to parse params \r\n       ******************");
				return (1);
			}
			#endregion

			#region ini log
			try
			{
				// A given log path gets its parent folder created if needed and is appended to;
				// otherwise a file named from the current year, month, day, hour and minute,
				// without zero padding, is created under "log" in the current directory.
				if (strLog != string.Empty)
				{
					if (!File.Exists(strLog))
					{
						DirectoryInfo dir = Directory.GetParent(strLog);
						if (!Directory.Exists(dir.FullName))
						{
							Directory.CreateDirectory(dir.FullName);
						}

					}
					logPath = strLog;
				}
				else
				{
					string dirpath = System.Environment.CurrentDirectory;
					dirpath += "\\log";
					if (!Directory.Exists(dirpath))
					{
						Directory.CreateDirectory(dirpath);
					}
					logPath = dirpath + "\\" + System.DateTime.Now.Year.ToString() + '-' + System.DateTime.Now.Month.ToString() + '-' +
						System.DateTime.Now.Day.ToString() + '.' + System.DateTime.Now.Hour.ToString() + '-' + System.DateTime.Now.Minute.ToString() + ".log";
				}
			}
			catch (SystemException ex)
			{
								Console.Write("\n    ****ErrorMessage****\r\n" + ex.Message
									+ " Unable to init log file\r\n    ********************");
									return (1);
			}

			// The log is opened and closed several times, appending each time, so the header and
			// parameters are saved before any server work starts.
			StreamWriter logWriter = new StreamWriter(logPath, true);


			string buildHeader = CItemHelper.getAssemblyInfo();
			logWriter.WriteLine(buildHeader);

			Console.WriteLine(buildHeader);

			logWriter.WriteLine("\r\n\r\n-----params------");
			Console.Write("\n\n\n\n    -----params------");
			for (int i = 0; i < args.Length; i++)
			{
				// Password arguments are masked when echoed; the parsed-parameter block below
				// leaves the password out.
				string argText = args[i].ToUpper().StartsWith("PASSWORD=") ? "password=********" : args[i];
				Console.Write("\n    args[" + i.ToString() + "]     " + argText);
				logWriter.WriteLine("args[" + i.ToString() + "]     " + argText);
			}
			logWriter.WriteLine("-----params------");
			logWriter.WriteLine();
			logWriter.Close();


			Console.Write("\n    -----params------");
			Console.WriteLine();

			logWriter = new StreamWriter(logPath, true);
			logWriter.WriteLine("----parsed params----\n");
			logWriter.WriteLine("server      " + server);
			logWriter.WriteLine("database    " + database);
			logWriter.WriteLine("login       " + userName);
			logWriter.WriteLine("Dir         " + path2file);
			logWriter.WriteLine("Log file    " + strLog.ToString());
			logWriter.WriteLine("import      " + bImport.ToString());
			logWriter.WriteLine("Fast mode   " + fastmode.ToString());
			logWriter.WriteLine("merge       " + bMerge.ToString());
			logWriter.WriteLine("verbose     " + verbose.ToString());
			logWriter.WriteLine("release     " + strRelName);
			logWriter.WriteLine("vlog        " + bVault.ToString());
			logWriter.WriteLine("description " + strDescription);
			logWriter.WriteLine("\n----parsed params----");
			logWriter.Close();
			#endregion

			#region check params
			// Required values are checked only after they are logged, so a rejected run still
			// leaves a record.
			if (server == string.Empty)
			{
				Console.Write("\nParam error : server url can\'t be empty");
				return (1);
			}

			if (database == string.Empty)
			{
				Console.Write("\nParam error : database can\'t be empty");
				return (1);
			}

			if (userName == string.Empty)
			{
				Console.Write("\nParam error : login  can\'t be empty");
				return (1);
			}

			if (password == string.Empty)
			{
				Console.Write("\nParam error : Password  can\'t be empty");
				return (1);
			}

			// A release name is required only for import.
			if (bImport && strRelName == string.Empty)
			{
				Console.Write("\nParam error : release param can\'t be empty");
				return (1);
			}
			#endregion

			CExpImp expimp = null;


			try
			{

				// Opened again here and handed to ProcessExpImp; the finally block below flushes
				// and closes it.
				logWriter = new StreamWriter(logPath, true);



				expimp = new CExpImp(!bImport,
										  server,
										  password,
										  database,
										  userName,
										  path2file,
										  bMerge,
										  fastmode,
										  verbose,
										  strRelName,
										  strDescription,
										  strMfFilePath,
										  bVault,
										  sQueryLevel);

				return expimp.ProcessExpImp(logWriter);

			}
			catch (SystemException ex)
			{
				Console.WriteLine("      ******Error message******");
				Console.WriteLine(ex.Message);
				Console.WriteLine("      ******Error message******");

				if (logWriter != null)
				{
					logWriter.WriteLine("      ******Error message******");
					logWriter.WriteLine(ex.Message);
					logWriter.WriteLine("      ******Error message******");

				}

				return (1);

			}
			catch (CItemException ex)
			{
				logError(ex, logWriter, true);
				return (1);
			}
			finally
			{
				if (logWriter != null)
				{
					logWriter.Flush();
					logWriter.Close();
				}
			}



		}

		/// <summary>
		/// Writes a CItemException's fault string, detail and code to the console when requested
		/// and to the log when a writer is given; the fault AML is written to the log only when
		/// non-empty.
		/// </summary>
		private static void logError(CItemException ex, System.IO.StreamWriter logWriter, bool bConsole)
		{
			if (bConsole)
			{
				Console.Write("\n      ******Error message******");
				Console.Write("\nfaultstring: " + ex.faultstring);
				Console.Write("\nfaultdetail: " + ex.faultdetail);
				Console.Write("\nfaultcode:   " + ex.faultcode);
				Console.Write("\n      **************************");
			}
			if (logWriter != null)
			{
				logWriter.WriteLine("      ******Error message******");
				logWriter.WriteLine("faultstring: " + ex.faultstring);
				logWriter.WriteLine("faultdetail: " + ex.faultdetail);
				logWriter.WriteLine("faultcode:   " + ex.faultcode);
				if (ex.faultAMLError != string.Empty)
				{
					logWriter.WriteLine("faultAML:");
					logWriter.WriteLine(ex.faultAMLError);

				}
				logWriter.WriteLine("      **************************");

			}
		}

		/// <summary>
		/// Set by Main to the log file's path.
		/// </summary>
		public static string logPath = string.Empty;
	}
}
