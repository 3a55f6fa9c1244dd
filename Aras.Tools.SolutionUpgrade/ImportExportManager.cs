/*
 * Drives three operations against the server connection held by the item helper. Import reads the
 * XML files of manifest packages into one AML document, splits it into one document per item, and
 * sends each item through check, import (one at a time or in AML batches) and post steps that
 * register added items in package definitions, with delayed reference resolution at the end.
 * Export packages the selected elements in parallel, writes them to per-package folders and
 * records dependencies in a new manifest. Database update applies ordered patch files through
 * server actions. The shared progress state lets Cancel stop any running loop, and the shared IO
 * wrapper's path logger points at the current log for the length of each operation.
 */
using Aras.IOM;
using Aras.Tools.SolutionUpgrade.DBPatches;
using Aras.Tools.SolutionUpgrade.Extensions;
using Aras.Tools.SolutionUpgrade.Interfaces;
using Aras.Tools.SolutionUpgrade.Log;
using Aras.Tools.SolutionUpgrade.Wrappers;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Per-run state lives in instance fields (pending batch list, counters, collected exceptions),
    /// so an instance runs one operation at a time. The only parallel code is the export loop,
    /// which handles shared state under the two static locks.
    /// </summary>
    public class ImportExportManager : IImportExportManager
    {
        /// <summary>
        /// Stored as an int in _progressState. Each operation sets InProgress at its start. Cancel
        /// sets Cancelled, and so does an export error that stops the export. Idle is written back
        /// when an operation ends.
        /// </summary>
        private enum ProgressStates { Idle = 0, InProgress, Cancelled };

        /// <summary>
        /// Maps a release status code (0, 1 or 2) to the resource key that is logged before
        /// WritePackagesReleaseStatusToDb writes that status. Any other code throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> packageStatusMessages = new Dictionary<int, string>() { { 0, "UpdatingPackageNamePackageToInprogressReleaseStatus" }, { 1, "UpdatingPackageNamePackageToSuccessReleaseStatus" }, { 2, "UpdatingPackageNamePackageToFailedReleaseStatus" } };
        
        /// <summary>
        /// Declared volatile so that the import loops and the Parallel.ForEach export workers see a
        /// Cancel written from another thread. It is always compared against the enum value cast to
        /// int.
        /// </summary>
        volatile int _progressState;

        /// <summary>
        /// Work items waiting to be sent together as one AML batch. EnqueueWorkItem fills it, and
        /// TryToFlushAmlBatch drains it and clears it in its finally block. The same list instance
        /// is handed to the batch resolution manager's constructor, so that manager can see what is
        /// queued.
        /// </summary>
        private readonly List<ImportWorkItem> _importWorkItemsList = new List<ImportWorkItem>();

        /// <summary>
        /// Package-level failures for a whole ImportSolutions run. Each entry wraps one failed
        /// package together with its item errors. The list is raised as one AggregateException at
        /// the end of the run, or earlier on cancel or when the error threshold is reached.
        /// </summary>
        private readonly List<Exception> _collectedExceptions = new List<Exception>();

        /// <summary>
        /// For import this holds the manifest's folder, set in the constructor; otherwise it holds
        /// the context's working directory. Package paths are resolved against it.
        /// </summary>
        private readonly string _strPath2MfFileDir;
        /// <summary>
        /// Marker written around each removed reference in the export log. The user warning quotes
        /// the same text so the log entries can be searched for.
        /// </summary>
        private const string RemovedRefError = "REMOVED REFERENCE";

        private readonly ISolutionUpgradeContext _context;
        private readonly IMessagesFactory _messagesFactory;
        /// <summary>
        /// Set when the first SQL work item causes all SQL items of the build document to be
        /// deleted, so that deletion runs once per import run. Reset at the start of ImportProc and
        /// ImportProcForAllItems.
        /// </summary>
        private bool _sqlItemsRemoved;
        /// <summary>
        /// Counts the importable add items that have been logged so far. Together with
        /// _importItemsCount it forms the "Item n of m" status text.
        /// </summary>
        private int _currentNumber;
        private int _importItemsCount;
        /// <summary>
        /// Resolution manager bound to the pending batch list. Dependency checks in batch mode go
        /// through it. After a successful flush, its delayed AMLs move to the regular manager and
        /// it is cleared.
        /// </summary>
        private DelayedResolutionManager _AmlBatchDelayedResolutionManager;
        /// <summary>
        /// Errors collected for the current package, or for the whole run in all-items mode. A new
        /// list is created at the start of each import procedure, and ImportPackage reads it
        /// afterwards.
        /// </summary>
        private List<Exception> _collectedPackageExceptions;
        /// <summary>
        /// Collected errors summed over the instance's lifetime; it is not reset per package. It is
        /// compared with CollectImportErrorsMaxCount and returned as the result code when collected
        /// errors end an import.
        /// </summary>
        private int _collectedExceptionsCount;
        /// <summary>
        /// Static, so it is shared by every instance. It serializes the CItemException handling of
        /// parallel export workers.
        /// </summary>
        private static readonly object exportErrorHandlingLockObj = new object();
        /// <summary>
        /// Static lock taken by an export worker that sees the cancelled state, so that only one
        /// worker at a time writes the cancel messages.
        /// </summary>
        private static readonly object cancelLockObj = new object();

        /// <summary>
        /// Static, so language codes extracted from packages in one constructor call stay available
        /// to later instances. The import loops also use it to ask which languages a package uses.
        /// </summary>
        public static LanguageCodesExtractor LanguageCodesExtractor { get; } = new LanguageCodesExtractor();

        /// <summary>
        /// Only sets the flag. Loops read it between items, and export workers read it when they
        /// start an item, so the item in progress finishes first.
        /// </summary>
        public void Cancel()
        {
            _progressState = (int)ProgressStates.Cancelled;
        }

        /// <summary>
        /// Validates and prepares the context. For import, the manifest must exist and its folder
        /// becomes the working path. A positive timeout or -1 is applied to an HTTP connection. The
        /// manifest is loaded when present. A "*" language list is expanded, "en" is dropped for
        /// language exports, and finally every selected language must exist on the server,
        /// otherwise a CItemException is thrown.
        /// </summary>
        public ImportExportManager(ISolutionUpgradeContext context, IMessagesFactory messagesFactory, ICItemHelper itemHelper)
        {
            ItemHelper = itemHelper ?? throw new ArgumentNullException(nameof(itemHelper));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            iOWrapper = new IOWrapper();
            string pathToWorkingDirectory = context.WorkingDirectory;
            string pathToManifestFile = context.ManifestFile;

            if (context.Action == ImportExport.Import)
            {
                // Only import requires the manifest. Other actions can run without one, and
                // ManifestFile then stays null.
                if (!iOWrapper.FileExists(pathToManifestFile))
                    throw new CItemException(-1, "", 
                        string.Format(CultureInfo.InvariantCulture, "Manifest file '{0}' doesn't exist", pathToManifestFile));

                // On import, package folders named in the manifest are resolved against the
                // manifest's own folder instead of the configured working directory.
                pathToWorkingDirectory = iOWrapper.DirectoryGetParentFullName(pathToManifestFile);
            }

            // Only a positive timeout or -1 is applied. Zero and other negative values leave the
            // connection's own timeout, and non-HTTP connections are never changed.
            if (context.Timeout > 0 || context.Timeout == -1)
            {
                if (itemHelper.Inn.getConnection() is HttpServerConnection conn)
                {
                    conn.Timeout = context.Timeout;
                }
            }
            ManifestFilePath = pathToManifestFile;
            _strPath2MfFileDir = pathToWorkingDirectory;
            // ManifestFile is null when the path is empty or the file is missing; only the import
            // branch above rejects that case.
            if (!string.IsNullOrEmpty(pathToManifestFile) && iOWrapper.FileExists(pathToManifestFile))
            {
                ManifestFile = new ManifestFile(pathToManifestFile);
            }

            // Both language-export actions need the language list expanded from the server and
            // "en" removed below.
            var exportLanguages = context.Action == ImportExport.ExportLanguageResourcesOnly || context.Action == ImportExport.ExportMetadataWithLanguageResources;

            if (context.Action == ImportExport.Import)
            {
                // Every manifest package gets its folder resolved and its language codes recorded
                // in the static extractor. The "*" branch below and the per-package skip lists
                // during import read those codes. ManifestFile is loaded at this point because
                // import requires the file.
                var packages = ManifestFile.GetAllPackageNames().Cast<string>().Select(pkg => new Package { FolderPath = GetSolutionPath(pkg, Path.GetDirectoryName(context.ManifestFile), ManifestFile), Name = pkg });
                LanguageCodesExtractor.ExtractLanguageCodesFromPackages(packages);
            }

            // A list holding only "*" means all languages. Language exports take every language
            // installed on the server, and import takes the languages the manifest packages use.
            // Any other list, including "*" combined with other codes, is kept as given.
            if (context.Languages?.Length == 1 && context.Languages[0] == "*")
            {
                if (exportLanguages)
                {
                    context.Languages = itemHelper.GetLanguagesFromInnovator().Select(l => l.Code).ToArray();
                }
                else if (context.Action == ImportExport.Import)
                {
                    var packages = ManifestFile.GetAllPackageNames().Cast<string>();
                    context.Languages = LanguageCodesExtractor.GetUsedLanguagesByPackages(packages).ToArray();
                }
            }

            if (exportLanguages)
            {
                // English is removed from language exports; for example ["en","de","fr"] becomes
                // ["de","fr"].
                context.Languages = context.Languages.Where(l => l != "en").ToArray();
            }
            _messagesFactory = messagesFactory;

            // Runs last so that the expanded list is checked. For an import with "*", this checks
            // the languages found in the packages against the server.
            ThrowIfNoSelectedLanguagesInDatabase(_context.Languages);
        }

        /// <summary>
        /// Used for file and directory access. Its path-resolution logger is redirected by
        /// SetIoWrapperLogger for the length of each operation.
        /// </summary>
        private IIOWrapper iOWrapper { get; }
        private ICItemHelper ItemHelper { get; }
        public IManifestFile ManifestFile { get; }
        public string ManifestFilePath { get; }
        public string ManifestFileDirectoryPath => _strPath2MfFileDir;

        /// <summary>
        /// Looks up the package's node in the manifest and lets ExportImportBase work out the
        /// folder relative to the given directory. A missing node, like any other failure, is
        /// rethrown as a plain Exception: its message is the cause's message followed by a "cannot
        /// determine path" text, and it keeps the cause as inner exception.
        /// </summary>
        public static string GetSolutionPath(string packageName, string pathToDirectoryWithManifestFile, IManifestFile manifestFile)
        {
            if (manifestFile == null)
            {
                throw new ArgumentNullException(nameof(manifestFile));
            }

            try
            {
                XmlElement el = manifestFile.GetPackageNode(packageName);
                if (el == null)
                    throw new Exception(ResourceManager.ResourceManagerInstance.GetMessage("NodeForPackageNameDoesnotExistInTheManifestFile", packageName));

                return ExportImportBase.GetPackagePath(el, pathToDirectoryWithManifestFile);
            }
            catch (ThreadAbortException)
            {
                // Rethrown before the general handler below so that a thread abort is not wrapped
                // into an ordinary exception.
                throw;
            }
            catch (Exception e)
            {
                // The package name appears in the appended resource text, so the log shows which
                // manifest entry failed.
                throw new Exception(e.Message + ResourceManager.ResourceManagerInstance.GetMessage("EnableToDeteminePathToPackageName", packageName), e);
            }
        }

        /// <summary>
        /// Explicit interface members forward to the public versions. The interface uses
        /// StreamWriter and ManifestFile, while the public methods accept the wider TextWriter and
        /// IManifestFile.
        /// </summary>
        XmlDocument IImportExportManager.LoadPackageDom(string solutionPath, StreamWriter logWriter)
        {
            return LoadPackageDom(solutionPath, logWriter);
        }

        IEnumerable<XmlDocument> IImportExportManager.GetItemsFromPackageDom(XmlDocument packsDom)
        {
            return GetItemsFromPackageDom(packsDom);
        }

        string IImportExportManager.GetSolutionPath(string name, string mfDirPath, ManifestFile manifestFile)
        {
            return GetSolutionPath(name, mfDirPath, manifestFile);
        }

        /// <summary>
        /// Reads the *.xml files of each subfolder returned for the package folder. Every file's
        /// first AML/Item is tagged with its file name and path, and a file without an item is
        /// logged and skipped. With dependency resolution on, the tracker orders the items and the
        /// result is returned without a transform. Otherwise each file's whole document, root
        /// element included, is appended in directory order, and the combined text is loaded and
        /// passed through build.xsl.
        /// </summary>
        public XmlDocument LoadPackageDom(string solutionPath, TextWriter logWriter)
        {
            // A local wrapper, so path-resolution messages from this load go to the given writer
            // whatever the shared iOWrapper logger is set to.
            var wrapper = new IOWrapper()
            {
                PathResolutionLogger = (msg) => logWriter.WriteLine(msg)
            };
            string[] dataFolders;
            try
            {
                dataFolders = wrapper.DirectoryGetDirectories(solutionPath);
            }
            catch (IOException e)
            {
                // Only an IOException from listing folders becomes a CItemException naming the
                // package path; other exceptions propagate unchanged.
                throw new CItemException(-1, e.StackTrace,
                    e.Message + ResourceManager.ResourceManagerInstance.GetMessage("UnableToGetSolutionsFilesByPathInMfFileSolutionPath", solutionPath), e);
            }

            // Dependency rules here always come from the embedded customizations.xml resource.
            // LoadAllItemsDom can use a configured file instead.
            IDependencyCustomizationProvider customizationProvider = new ConfigFileDependencyCustomizationProvider(CItemHelper.GetManifestResourceStream("customizations.xml"));
            // The tracker exists only when dependency resolution is on. Every later use of it is
            // guarded by the same flag.
            ItemsDependenciesBuilder dependenciesTracker = _context.UseItemDependencyResolution ? new ItemsDependenciesBuilder(ItemHelper, new PolyItemTypesProvider(ItemHelper), customizationProvider) : null;

            var result = new StringBuilder();
            var currentFilePath = string.Empty;
            try
            {
                // Comments are dropped while reading, so they never reach the combined AML.
                var settings = new XmlReaderSettings { IgnoreComments = true };
                foreach (string dataFolder in dataFolders)
                {
                    foreach (string filePath in wrapper.DirectoryGetFiles(dataFolder, "*.xml"))
                    {
                        // Declared outside the loop so the IOException handler can name the file
                        // that was being read.
                        currentFilePath = filePath;
                        var loadedDocument = wrapper.XmlDocumentLoad(filePath, settings);
                        Aras.Tools.SolutionUpgrade.Wrappers.FileInfoWrapper loadedFileInfo = wrapper.NewFileInfoWrapper(filePath);
                        // Only the first AML/Item counts for the file-attribute stamp and the
                        // emptiness check; a file without one is skipped with a warning.
                        var xmlElement = loadedDocument.SelectSingleNode("AML/Item") as XmlElement;
                        if (xmlElement == null)
                        {
                            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("WARNINGFileDoesnotHaveAnyItemsByNextXpathAMLItemFileIsSkipped", filePath));
                            continue;
                        }
                        AddFileAttributes(xmlElement, loadedFileInfo);
                        if (_context.UseItemDependencyResolution)
                        {
                            // The tracker receives the whole loaded document, the full path and
                            // the bare file name (for example "Foo" for "Foo.xml"), and sorts the
                            // items later.
                            dependenciesTracker?.AddItem(loadedDocument, loadedFileInfo.FullName, Path.GetFileNameWithoutExtension(loadedFileInfo.Name));
                        }
                        else
                        {
                            result.Append(loadedDocument.OuterXml);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                throw new CItemException(-1, ex.StackTrace, 
                    ex.Message + ResourceManager.ResourceManagerInstance.GetMessage("UnableToLoadFileName", currentFilePath), ex);
            }

            if (_context.UseItemDependencyResolution)
            {
                // A sorted entry may hold several items. SelectMany flattens them in order, so the
                // concatenated AML keeps the dependency order.
                foreach (XmlNode item in dependenciesTracker.SortItemsByDependencyOrder(logWriter).SelectMany(i => i.Aml.SelectNodes("AML/Item").Cast<XmlNode>()))
                {
                    result.Append(item.OuterXml);
                }

                var builtDocument = CItemHelper.CreateNewXmlDocument();
                // The items are plain concatenated XML, so one root element is wrapped around them
                // to make a loadable document.
                builtDocument.LoadXml("<AML>" + result + "</AML>");
                return builtDocument;
            }

            try
            {
                var xmlDocument = CItemHelper.CreateNewXmlDocument();
                xmlDocument.LoadXml("<AML>" + result + "</AML>");
                // The build.xsl transform is applied only in the unsorted path. XML, XSLT and IO
                // errors from loading or transforming become CItemException, with a resource text
                // appended to the cause's message.
                CItemHelper.ApplyXsl(xmlDocument, "build.xsl");
                return xmlDocument;
            }
            catch (XmlException e)
            {
                throw new CItemException(-1, e.StackTrace,
                    e.Message + ResourceManager.ResourceManagerInstance.GetMessage("UnableToApplyBuildXsl"), e);
            }
            catch (XsltException e)
            {
                throw new CItemException(-1, e.StackTrace,
                    e.Message + ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfBuildXsl"), (Exception)e);
            }
            catch (IOException e)
            {
                throw new CItemException(-1, e.StackTrace,
                    e.Message + ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfBuildXsl"), e);
            }
        }

        /// <summary>
        /// Splits a combined AML document into one XmlDocument per top-level AML/Item. Each
        /// document holds a copy of the item as its root, so later steps can change one item
        /// without touching the combined document. The list is fully built before it is returned,
        /// and a document without items gives an empty list.
        /// </summary>
        public static IEnumerable<XmlDocument> GetItemsFromPackageDom(XmlDocument packageDom)
        {
            if (packageDom == null)
                throw new ArgumentNullException(nameof(packageDom));

            IEnumerable<XmlNode> nodeList = packageDom.SelectNodes("AML/Item").Cast<XmlNode>();
            var res = new List<XmlDocument>();
            foreach (XmlNode node in nodeList)
            {
                var itemDom = CItemHelper.CreateNewXmlDocument();
                itemDom.LoadXml(node.OuterXml);
                res.Add(itemDom);
            }

            return res;

        }

        /// <summary>
        /// Counts items that will show as "Item n of m": action "add" and a type that
        /// ExportImportBase treats as importable. Each document's root must be an Item element, as
        /// GetItemsFromPackageDom produces.
        /// </summary>
        private static int GetImportableItemsCount(IEnumerable<XmlDocument> itemsList)
        {
            var count = 0;
            foreach (var item in itemsList)
            {
                var itemElement = (XmlElement)item.SelectSingleNode("Item");
                var action = itemElement.GetAttribute("action");
                var itemType = itemElement.GetAttribute("type");
                if (action == "add" && ExportImportBase.IsImportableType(itemType))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Registers an added item in its package definition. Only items with action "add", an
        /// importable type and a package editor qualify. For versionable types the config id
        /// replaces workItem.Id before registration. When AddElement2Group returns false, the
        /// element already exists; that is logged, not treated as an error.
        /// </summary>
        private void PostWorkItem(StreamWriter logWriter, ImportWorkItem workItem)
        {
            PackageDefinitionManager pkgEditor = workItem.PackageEditor;
            if (workItem.Action != "add")
            {
                return;
            }

            if (!ExportImportBase.IsImportableType(workItem.WorkItemType))
            {
                return;
            }

            if (pkgEditor != null)
            {
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("AddingItemIntoPackageDefinitionWthIdAndType", workItem.Id,
                    workItem.WorkItemType));
                if (ItemHelper.IsVersionable(workItem.WorkItemType))
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("GettingConfigIdOfVersionableItemIdType", workItem.Id, workItem.WorkItemType));
                    // Overwrites Id in place, so any later reader of workItem.Id sees the config
                    // id instead of the imported item id.
                    workItem.Id = ItemHelper.GetConfigId(workItem.Id, workItem.WorkItemType);
                }

                var itemTypeLabel = ItemHelper.GetLabelOfItemType(workItem.WorkItemType);
                if (pkgEditor.AddElement2Group(workItem.OriginalKeyedName, workItem.WorkItemType, itemTypeLabel, workItem.Id))
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemSuccessfullyAddedInPackdefinitionIdType", workItem.Id, workItem.WorkItemType));
                }
                else
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemAlreadyExistInPackdefinitionIdType", workItem.Id, workItem.WorkItemType));
                }
            }
        }

        /// <summary>
        /// Prepares one item before import. The first SQL item of a run deletes on the server all
        /// SQL items listed in the whole build document. Then the helper checks the item's
        /// references through the given resolution manager, using the item's ThoroughCheck setting.
        /// Last, every node tagged with xml:lang in a skipped language is removed, so only selected
        /// languages are imported.
        /// </summary>
        private void CheckWorkItem(XmlDocument buildDom, DelayedResolutionManager delayedResolutionManager, StreamWriter logWriter, IEnumerable<string> langsToSkip, ImportWorkItem workItem)
        {
            var packName = workItem.PackageEditor?.PackageName ?? string.Empty;
            // The comparison ignores case, so "SQL" and "sql" both trigger the deletion. The flag
            // stops later SQL items from deleting again.
            if (string.Equals(workItem.WorkItemType, "sql", StringComparison.OrdinalIgnoreCase) && !_sqlItemsRemoved)
            {
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("DeleteSQLItemsOfThePackagePackageNameFromTheDatabase", packName));
                ItemHelper.DeleteSqlItems(buildDom.SelectNodes("AML/Item"));
                _sqlItemsRemoved = true;
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("DoneDeletingSQLItemsOfThePackagePackageNameFromTheDatabase", packName));
            }
            ItemHelper.DoChecking(delayedResolutionManager, workItem.Item, logWriter, workItem.ThoroughCheck);
            foreach (var lang in langsToSkip)
            {
                // For lang "de" the query is //node()[@xml:lang='de']. The xml prefix is
                // predefined in every XmlNamespaceManager, so an empty manager is enough to
                // resolve it.
                var query = "//node()[@xml:lang='{0}']".FormatWithArgs(lang);
                foreach (XmlNode node in workItem.Item.SelectNodes(query, new XmlNamespaceManager(workItem.Item.NameTable)))
                {
                    node.ParentNode.RemoveChild(node);
                }
            }
        }

        /// <summary>
        /// Writes the action, key and source file to the log. For importable adds it advances the
        /// counter and shows "Item n of m: type - name" as status, then prints a verbose console
        /// line or a single dot. Other items show the post-actions text. Console text turns yellow
        /// once any error has been collected, and the original colour is restored in finally even
        /// if logging throws.
        /// </summary>
        private void LogWorkItem(StreamWriter logWriter, Message statusMessage, ImportWorkItem workItem)
        {
            var defaultConsoleColor = Console.ForegroundColor;
            var isErrorInCollectImportErrorsMode = _collectedExceptionsCount > 0;
            try
            {
                if (isErrorInCollectImportErrorsMode)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                }

                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ProcessingActionKeyIdType", workItem.Action, workItem.KeyIdType));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("FileFullNameFullName", workItem.OriginalFullFileName));
                if (workItem.Action == "add" && ExportImportBase.IsImportableType(workItem.WorkItemType))
                {
                    _currentNumber++;
                    // For the third of 40 items, a Method keyed "Foo", this gives "Item 3 of 40:
                    // Method - Foo".
                    statusMessage.Text = string.Format(CultureInfo.InvariantCulture, "Item {0} of {1}: {2} - {3}", _currentNumber, _importItemsCount, workItem.WorkItemType, workItem.OriginalKeyedName);
                    statusMessage.Execute();
                    if (_context.Verbose)
                        Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportingKeyedNameTypeNumberOfCount", workItem.OriginalKeyedName,
                          workItem.WorkItemType, _currentNumber.ToString(CultureInfo.InvariantCulture), _importItemsCount.ToString(CultureInfo.InvariantCulture)));
                    else
                    {
                        Console.Write(".");
                        // Without verbose output, dots fill a line and a newline follows the 60th,
                        // 120th and so on importable item.
                        if ((_currentNumber % 60) == 0)
                            Console.Write("\n");
                    }
                }
                else
                {
                    if (_context.Verbose)
                        Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("PostActions"));
                    statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("PostActions");
                    statusMessage.Execute();
                }
            }
            finally
            {
                Console.ForegroundColor = defaultConsoleColor;
            }
        }

        /// <summary>
        /// Imports one item with the merge flag. If that throws CItemException and the item was
        /// thoroughly checked, the error propagates at once. Otherwise a warning is shown, the item
        /// is checked again with thorough checking forced on, and the import is tried once more; a
        /// failure in either step propagates. On success, the item's id attribute is stored in
        /// workItem.Id for PostWorkItem.
        /// </summary>
        private void ImportSingleWorkItem(StreamWriter logWriter, DelayedResolutionManager delayedResolutionManager, ImportWorkItem workItem, SUImportContext importContext)
        {
            try
            {
                ItemHelper.doImport(workItem.Item, importContext.bMerge);
            }
            catch (CItemException e)
            {
                if (workItem.ThoroughCheck)
                {
                    throw;
                }

                var warningMessage = _messagesFactory.GetWarningMessage();
                warningMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("WarningTryToResolve", e.Message);
                warningMessage.Execute();

                try
                {
                    ItemHelper.DoChecking(delayedResolutionManager, workItem.Item, logWriter, true);
                }
                catch (CItemException)
                {
                    throw;
                }

                ItemHelper.doImport(workItem.Item, importContext.bMerge);
            }
            // The id is read from the item node after import. It is empty when the node has no id
            // attribute.
            workItem.Id = workItem.ItemNode.Attributes.GetNamedItem("id") != null ? workItem.ItemNode.Attributes.GetNamedItem("id").Value : string.Empty;
            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemSuccessfullyAppliedActionKeyIdType", workItem.Action, workItem.KeyIdType));
        }

        /// <summary>
        /// Adds the item to the pending batch. It returns whether this item requires the batch to
        /// be sent at once.
        /// </summary>
        private bool EnqueueWorkItem(ImportWorkItem workItem, DelayedResolutionManager delayedResolutionManager)
        {
            _importWorkItemsList.Add(workItem);
            return IsBatchFlushRequired(workItem);
        }

        /// <summary>
        /// Method items force a flush right after they are queued, so a batch never continues past
        /// a Method. The type comparison ignores case.
        /// </summary>
        private static bool IsBatchFlushRequired(ImportWorkItem workItem)
        {
            if (workItem.WorkItemType.Equals("Method", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
        /// <summary>
        /// Sends the queued items as one AML request once the queue reaches AmlBatchMaxSize, or at
        /// once when force is true. Each item first goes through doImport with the import context,
        /// and its resulting XML is concatenated under one AML root and applied. After success, ids
        /// are read back, references are resolved through the batch manager, adds are registered,
        /// and delayed AMLs move to the main manager. Any exception switches to checking, importing
        /// and registering each queued item separately.
        /// </summary>
        private void TryToFlushAmlBatch(XmlDocument buildDom, IEnumerable<string> langsToSkip, StreamWriter logWriter,
            DelayedResolutionManager delayedResolutionManager, SUImportContext importContext, bool force)
        {
            // With a max size of 50, the 49th queued non-Method item returns here and the 50th
            // triggers the send.
            if (!force && _importWorkItemsList.Count < importContext.AmlBatchMaxSize)
            {
                return;
            }

            try
            {
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToBatchAML"));

                var batchStopwatch = Stopwatch.StartNew();
                var batchAml = new StringBuilder();
                batchAml.Append("<AML>");
                foreach (var workItem in _importWorkItemsList)
                {
                    // doImport runs before the item's XML is appended, so the batch carries the
                    // XML as it stands after that call.
                    ItemHelper.doImport(workItem.Item, importContext);
                    batchAml.Append(workItem.Item.OuterXml);
                }

                batchAml.Append("</AML>");
                var amlBatchString = batchAml.ToString();
                var batchResult = ItemHelper.Inn.applyAML(amlBatchString);
                // A server error for the whole batch becomes a CItemException, which the handler
                // below turns into the one-by-one fallback.
                if (batchResult.isError())
                {
                    throw new CItemException(batchResult);
                }

                batchStopwatch.Stop();
                var amlBatchExecutionTime = batchStopwatch.Elapsed.ToString();
                batchStopwatch.Restart();

                foreach (var workItem in _importWorkItemsList)
                {
                    workItem.Id = workItem.ItemNode.Attributes.GetNamedItem("id") != null ?
                          workItem.ItemNode.Attributes.GetNamedItem("id").Value : string.Empty;
                    _AmlBatchDelayedResolutionManager.TryToResolveSingleItemDependency(workItem.Item, ItemHelper, logWriter);

                    // Finds the last queued entry with the same type and id. When the batch's
                    // final action on that item is delete, no entry for it is registered in a
                    // package definition; for example, a queue holding add X and then delete X
                    // registers neither.
                    var lastWorkItem = _importWorkItemsList.Where(wi => wi.WorkItemType == workItem.WorkItemType && wi.Id == workItem.Id).Last();

                    if (lastWorkItem.Action != "delete")
                    {
                        PostWorkItem(logWriter, workItem);
                    }
                }

                var delayedAmls = _AmlBatchDelayedResolutionManager.GetDelayedAmls();
                // The delayed AMLs are handed over before the finally block clears the batch
                // manager. The main manager executes them at the end of the procedure.
                delayedResolutionManager.AddDelayedAmls(delayedAmls);
                batchStopwatch.Stop();
                var resolveExecutionTime = batchStopwatch.Elapsed.ToString();

                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToBatchAMLSuccess", amlBatchExecutionTime, resolveExecutionTime));
            }
            catch (Exception batchException)
            {
                // Reached for any exception, including ones raised after the batch request
                // returned; the reason is logged and shown as a warning before every queued item
                // is processed on its own.
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToBatchAMLFailed", batchException.Message));

                var warningMessage = _messagesFactory.GetWarningMessage();
                warningMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("WarningTryToResolve", batchException.Message);
                warningMessage.Execute();

                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToExecuteAMLOneByOne"));
                foreach (var workItem in _importWorkItemsList)
                {
                    // Each item is restored before its separate check, import and registration. A
                    // failure in this loop propagates to the caller after finally has run.
                    workItem.RestoreOriginalXml();
                    CheckWorkItem(buildDom, delayedResolutionManager, logWriter, langsToSkip, workItem);
                    ImportSingleWorkItem(logWriter, delayedResolutionManager, workItem, importContext);
                    PostWorkItem(logWriter, workItem);
                }
            }
            finally
            {
                // The queue and batch manager are cleared whether the batch succeeded, fell back
                // or threw, so a later flush never sends the same items again.
                _importWorkItemsList.Clear();
                _AmlBatchDelayedResolutionManager.Clear();
            }
        }

        /// <summary>
        /// Loader for importing every package and unpackaged folder in one pass. It reads every
        /// *.xml below each folder, subfolders included, and takes every AML/Item of a file, not
        /// just the first. Items from packages are tagged with the package name. The result is one
        /// AML document in read order, or in dependency order when the tracker is on.
        /// </summary>
        private XmlDocument LoadAllItemsDom(IEnumerable<Package> packages, IEnumerable<Unpackaged> unpackaged, TextWriter logWriter)
        { 
            var wrapper = new IOWrapper()
            {
                PathResolutionLogger = (msg) => logWriter.WriteLine(msg)
            };

            // Dependency rules come from the file named in ItemDependencyConfig when it is set,
            // otherwise from the embedded customizations.xml.
            IDependencyCustomizationProvider customizationProvider = string.IsNullOrEmpty(_context.ItemDependencyConfig)
                ? new ConfigFileDependencyCustomizationProvider(CItemHelper.GetManifestResourceStream("customizations.xml"))
                : new ConfigFileDependencyCustomizationProvider(_context.ItemDependencyConfig);
            ItemsDependenciesBuilder dependenciesTracker = _context.UseItemDependencyResolution ? new ItemsDependenciesBuilder(ItemHelper, new PolyItemTypesProvider(ItemHelper), customizationProvider) : null;

            var result = new StringBuilder();
            var currentFilePath = string.Empty;
            try
            {
                var settings = new XmlReaderSettings { IgnoreComments = true };
                var allPackages = packages.Concat(unpackaged);
                foreach (var package in allPackages)
                {
                    foreach (string filePath in wrapper.DirectoryGetFiles(package.FolderPath, "*.xml", SearchOption.AllDirectories))
                    {
                        currentFilePath = filePath;
                        var loadedDocument = wrapper.XmlDocumentLoad(filePath, settings);
                        var loadedFileInfo = wrapper.NewFileInfoWrapper(filePath);
                        var items = loadedDocument.SelectNodes("AML/Item").Cast<XmlElement>();
                        if (!items.Any())
                        {
                            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("WARNINGFileDoesnotHaveAnyItemsByNextXpathAMLItemFileIsSkipped", filePath));
                            continue;
                        }
                        // Only the file's first item gets tempKeyName and tempFullName. This
                        // happens before the loop, so the first copy made below already carries
                        // them.
                        AddFileAttributes(items.First(), loadedFileInfo);
                        foreach (var itemElement in items)
                        {
                            // Items from unpackaged folders get no tempPackageName attribute, so
                            // ImportProcForAllItems reads it as an empty string.
                            if (!(package is Unpackaged))
                            {
                                itemElement.SetAttribute("tempPackageName", package.Name);
                            }
                            // Each item is wrapped in its own AML document, so the tracker sees
                            // one item per entry with all attributes already set.
                            var itemXml = CItemHelper.CreateNewXmlDocument();
                            itemXml.LoadXml("<AML>" + itemElement.OuterXml + "</AML>");

                            dependenciesTracker?.AddItem(itemXml, loadedFileInfo.FullName, Path.GetFileNameWithoutExtension(loadedFileInfo.Name));
                            // Without the tracker the items keep the order they are read in.
                            if (dependenciesTracker == null)
                                result.Append(itemElement.OuterXml);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                throw new CItemException(-1, ex.StackTrace,
                     ex.Message + ResourceManager.ResourceManagerInstance.GetMessage("UnableToLoadFileName", currentFilePath), ex);
            }

            // With UseItemDependencyResolution the tracker gives the items in dependency order.
            foreach (XmlNode item in dependenciesTracker?.SortItemsByDependencyOrder(logWriter).SelectMany(i => i.Aml.SelectNodes("AML/Item").Cast<XmlNode>()) ?? Enumerable.Empty<XmlNode>())
            {
                result.Append(item.OuterXml);
            }

            var resultDocument = CItemHelper.CreateNewXmlDocument();
            resultDocument.LoadXml("<AML>" + result + "</AML>");
            return resultDocument;
        }

        /// <summary>
        /// Stamps an item with its source file's bare name and full path; for example
        /// ".../Method/Foo.xml" gives tempKeyName "Foo" and tempFullName set to the full path.
        /// Existing values of these attributes are overwritten.
        /// </summary>
        private static void AddFileAttributes(XmlElement xmlItem, Aras.Tools.SolutionUpgrade.Wrappers.FileInfoWrapper fileInfo)
        {
            var fileKeyName = Path.GetFileNameWithoutExtension(fileInfo.Name);
            var fileFullName = fileInfo.FullName;

            xmlItem.SetAttribute("tempKeyName", fileKeyName);
            xmlItem.SetAttribute("tempFullName", fileFullName);
        }

        /// <summary>
        /// Creates one package definition editor per package, keyed by package name, and adds the
        /// package's dependsOn information from the manifest. Dependencies the editor reports as
        /// problems are logged as warnings and do not stop the import.
        /// </summary>
        private Dictionary<string, PackageDefinitionManager> CreatePackageDefinitionsForPackages(IEnumerable<Package> packages, StreamWriter logWriter)
        {
            var packageDefinitions = new Dictionary<string, PackageDefinitionManager>();
            foreach (var package in packages)
            {
                var statusMessage = _messagesFactory.GetStatusMessage();
                statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("AddingPackageDefinintionForPackageName", package.Name);
                statusMessage.Execute();

                var packageEditor = new PackageDefinitionManager(ItemHelper, package.Name, true);
                var problemDepends = new ArrayList();
                packageEditor.AddDependencyInfo(ManifestFile.GetDependsOnInfo(package.Name), problemDepends);
                // Dictionary.Add throws ArgumentException if the same package name appears twice.
                packageDefinitions.Add(package.Name, packageEditor);

                if (problemDepends.Count > 0)
                {
                    foreach (string pp in problemDepends)
                    {
                        logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("WARNINGImportingPackageNamePackageWarn", package.Name, pp));
                    }
                }
            }

            return packageDefinitions;
        }

        /// <summary>
        /// Imports all items of all packages and unpackaged folders as one run. It builds the
        /// combined document, splits it per item, creates the package definitions and counts the
        /// importable items. Each item then gets a cancel check, logging, a skip if it is an
        /// existing add without merge, language stripping, checking, import or queueing, reference
        /// resolution and, outside batch mode, registration. A final forced flush and delayed
        /// resolution close the run. With CollectImportErrors each stage's failure goes to
        /// CollectException and the loop continues until the threshold; otherwise failures
        /// propagate.
        /// </summary>
        private void ImportProcForAllItems(IEnumerable<Package> packages, IEnumerable<Unpackaged> unpackaged, StreamWriter logWriter, SUImportContext importContext)
        {
            _importWorkItemsList.Clear();
            _collectedPackageExceptions = new List<Exception>();
            if (importContext.bMerge)
            {
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportWithMergeOption"));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportWithMergeOption"));
            }
            if (_context.Verbose)
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("BuildingSolution"));

            var statusMessage = _messagesFactory.GetStatusMessage();
            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("BuildingSolution");
            statusMessage.Execute();

            // In this mode the whole input is loaded before any item is imported, so a file read
            // error stops the run before anything reaches the server.
            var packsDom = LoadAllItemsDom(packages, unpackaged, logWriter);

            var itemDoms = GetItemsFromPackageDom(packsDom);


            var packageDefinitions = CreatePackageDefinitionsForPackages(packages, logWriter);

            _importItemsCount = GetImportableItemsCount(itemDoms);
            _currentNumber = 0;
            _sqlItemsRemoved = false;

            if (!_context.Verbose)
                Console.WriteLine();

            // Starts empty and is recomputed for each imported item when a language list was
            // given; otherwise nothing is stripped. The final flush receives the last value
            // computed.
            var langsToSkip = Enumerable.Empty<string>();

            // A new batch manager bound to the queue list for this run. The regular manager
            // collects references that can only be resolved after all items exist.
            _AmlBatchDelayedResolutionManager = new DelayedResolutionManager(_importWorkItemsList);
            var delayedResolutionManager = new DelayedResolutionManager();
            foreach (XmlDocument itemDom in itemDoms)
            {
                // Cancellation is checked only between items. Returning here skips the final flush
                // and the delayed resolution, and the caller turns the cancelled state into an
                // OperationCanceledException.
                if (_progressState == (int)ProgressStates.Cancelled)
                {
                    var message = ResourceManager.ResourceManagerInstance.GetMessage("ImportWasCanceledByUser");
                    statusMessage.Text = message;
                    statusMessage.Execute();
                    logWriter.WriteLine(message);
                    return;
                }

                var workItem = new ImportWorkItem(itemDom, importContext);
                LogWorkItem(logWriter, statusMessage, workItem);
                // Empty for items from unpackaged folders, which then have the empty name looked
                // up for their language list.
                var packName = workItem.ItemNode.GetAttribute("tempPackageName");
                workItem.SetPackageEditor(packageDefinitions);
                // Without merge, an add whose item already exists on the server is only logged; it
                // is neither checked nor imported. Reference resolution below still runs for it,
                // and so does registration when not in batch mode.
                if (!importContext.bMerge && workItem.Action.Equals("add", StringComparison.Ordinal)
                    && ItemHelper.DoesItemAlreadyExist(workItem.ItemNode))
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemSuccessfullySkippedKeyIdType", workItem.KeyIdType));
                }
                else
                {
                    if (_context.Languages?.Any() == true)
                    {
                        // Languages the package uses minus the selected ones: a package using en,
                        // de and fr with "de" selected strips en and fr.
                        langsToSkip = LanguageCodesExtractor.GetUsedLanguagesByPackage(packName).Except(_context.Languages);
                    }

                    // In batch mode, checks go through the batch manager, which knows the queued
                    // items that are not on the server yet.
                    var itemDelayedResolutionManager = importContext.AmlBatchMode ? _AmlBatchDelayedResolutionManager : delayedResolutionManager;
                    try
                    {
                        CheckWorkItem(packsDom, itemDelayedResolutionManager, logWriter, langsToSkip, workItem);
                    }
                    catch (Exception ex)
                    {
                        // A failed check in batch mode first flushes the queue by force, so items
                        // this one may depend on reach the server, then resets and checks the item
                        // again. Outside batch mode, or if that retry fails, the error is
                        // collected when collecting is on and propagates otherwise. After a
                        // collected check error the item is still queued or imported below.
                        try
                        {
                            if (importContext.AmlBatchMode)
                            {
                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("AMLBatchCheckDependenciesWarning", ex.Message));

                                var warningMessage = _messagesFactory.GetWarningMessage();
                                warningMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("WarningTryToResolve", ex.Message);
                                warningMessage.Execute();

                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToResolveAMLBatchCheckDependencies", ex.Message));
                                TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, true);
                                workItem.RestoreOriginalXml();
                                CheckWorkItem(packsDom, itemDelayedResolutionManager, logWriter, langsToSkip, workItem);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        catch (Exception workItemCheckException) when (importContext.CollectImportErrors)
                        {
                            CollectException(workItemCheckException, importContext, logWriter);
                        }
                    }

                    try
                    {
                        if (importContext.AmlBatchMode)
                        {
                            // Queues the item, then sends the batch if it is full or if this item
                            // was a Method.
                            var isFlushRequired = EnqueueWorkItem(workItem, delayedResolutionManager);
                            TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, isFlushRequired);
                        }
                        else
                        {
                            ImportSingleWorkItem(logWriter, delayedResolutionManager, workItem, importContext);
                        }
                    }
                    catch (Exception importException) when (importContext.CollectImportErrors)
                    {
                        CollectException(importException, importContext, logWriter);
                    }
                }

                // Runs for every item, including skipped ones and items in batch mode, against the
                // item's own document.
                delayedResolutionManager.TryToResolveSingleItemDependency(itemDom, ItemHelper, logWriter);
                if (!importContext.AmlBatchMode)
                {
                    try
                    {
                        PostWorkItem(logWriter, workItem);
                    }
                    catch (Exception postWorkItemException) when (importContext.CollectImportErrors)
                    {
                        CollectException(postWorkItemException, importContext, logWriter);
                    }
                }
            }

            if (importContext.AmlBatchMode)
            {
                try
                {
                    // A final forced flush sends whatever is still queued. Its errors are
                    // collected like other stages when collecting is on.
                    TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, true);
                }
                catch (Exception batchException) when (importContext.CollectImportErrors)
                {
                    CollectException(batchException, importContext, logWriter);
                }
            }

            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("DelayedResolutionOfUnresolvedReferences");
            statusMessage.Execute();
            Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("DelayedResolutionOfUnresolvedReferences"));

            try
            {
                // Delayed references gathered during the run are resolved last, once every item
                // has been imported.
                delayedResolutionManager.ExecuteDelayedResolution(ItemHelper, logWriter);
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("Completed"));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("Completed"));
                statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
                statusMessage.Execute();
            }
            catch (Exception exception) when (importContext.CollectImportErrors)
            {
                CollectException(exception, importContext, logWriter);
            }
        }
        /// <summary>
        /// With a maximum of 10, the 10th collected error makes this true. The count runs over the
        /// whole instance, not only the current package.
        /// </summary>
        private bool IsCollectImportErrorsThresholdExceeded(SUImportContext importContext)
        {
            return _collectedExceptionsCount >= importContext.CollectImportErrorsMaxCount;
        }

        /// <summary>
        /// The same pipeline as ImportProcForAllItems, for one manifest package. Its folder is
        /// loaded with LoadPackageDom, a single package editor is shared by all of its items, and
        /// the language skip list is computed once for the package. There is no per-item
        /// TryToResolveSingleItemDependency call on the regular manager here.
        /// </summary>
        private void ImportProc(string packageName, StreamWriter logWriter, SUImportContext importContext)
        {
            _importWorkItemsList.Clear();
            _collectedPackageExceptions = new List<Exception>();

            if (importContext.bMerge)
            {
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportWithMergeOptionPackageName", packageName));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportWithMergeOptionPackageName", packageName));
            }
            else
            {
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportPackageName", packageName));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ImportPackageName", packageName));
            }

            if (_context.Verbose)
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("BuildingSolution"));

            var statusMessage = _messagesFactory.GetStatusMessage();
            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("BuildingSolution");
            statusMessage.Execute();

            // The package folder is resolved against the manifest folder captured by the
            // constructor.
            var solutionPath = GetSolutionPath(packageName, _strPath2MfFileDir, ManifestFile);
            var packsDom = LoadPackageDom(solutionPath, logWriter);
            var itemDoms = GetItemsFromPackageDom(packsDom);

            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("AddingPackageDefinintionForPackageName", packageName);
            statusMessage.Execute();

            // A single editor for this package, given to every work item. Dependency problems from
            // the manifest are logged as warnings below.
            var packageEditor = new PackageDefinitionManager(ItemHelper, packageName, true);
            var problemDepends = new ArrayList();
            packageEditor.AddDependencyInfo(ManifestFile.GetDependsOnInfo(packageName), problemDepends);

            if (problemDepends.Count > 0)
            {
                foreach (string pp in problemDepends)
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("WARNINGImportingPackageNamePackageWarn", packageName, pp));
                }
            }

            _importItemsCount = GetImportableItemsCount(itemDoms);
            _currentNumber = 0;
            _sqlItemsRemoved = false;

            if (!_context.Verbose)
                Console.WriteLine();

            // Computed once, since every item here belongs to the same package. Without a selected
            // language list nothing is stripped.
            var langsToSkip = Enumerable.Empty<string>();
            if (_context.Languages?.Any() == true)
            {
                langsToSkip = LanguageCodesExtractor.GetUsedLanguagesByPackage(packageName).Except(_context.Languages);
            }

            _AmlBatchDelayedResolutionManager = new DelayedResolutionManager(_importWorkItemsList);
            var delayedResolutionManager = new DelayedResolutionManager();
            foreach (XmlDocument itemDom in itemDoms)
            {
                if (_progressState == (int)ProgressStates.Cancelled)
                {
                    var message = ResourceManager.ResourceManagerInstance.GetMessage("ImportWasCanceledByUser");
                    statusMessage.Text = message;
                    statusMessage.Execute();
                    logWriter.WriteLine(message);
                    return;
                }

                var workItem = new ImportWorkItem(itemDom, importContext);
                workItem.SetPackageEditor(packageEditor);
                LogWorkItem(logWriter, statusMessage, workItem);

                if (!importContext.bMerge && workItem.Action.Equals("add", StringComparison.Ordinal) && ItemHelper.DoesItemAlreadyExist(workItem.ItemNode))
                {
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemSuccessfullySkippedKeyIdType", workItem.KeyIdType));
                }
                else
                {
                    var itemDelayedResolutionManager = importContext.AmlBatchMode ? _AmlBatchDelayedResolutionManager : delayedResolutionManager;
                    try
                    {
                        CheckWorkItem(packsDom, itemDelayedResolutionManager, logWriter, langsToSkip, workItem);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (importContext.AmlBatchMode)
                            {
                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("AMLBatchCheckDependenciesWarning", ex.Message));

                                var warningMessage = _messagesFactory.GetWarningMessage();
                                warningMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("WarningTryToResolve", ex.Message);
                                warningMessage.Execute();

                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("TryToResolveAMLBatchCheckDependencies", ex.Message));
                                TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, true);
                                workItem.RestoreOriginalXml();
                                CheckWorkItem(packsDom, itemDelayedResolutionManager, logWriter, langsToSkip, workItem);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        catch (Exception workItemCheckException) when (importContext.CollectImportErrors)
                        {
                            CollectException(workItemCheckException, importContext, logWriter);
                        }
                    }

                    try
                    {
                        if (importContext.AmlBatchMode)
                        {
                            var isFlushRequired = EnqueueWorkItem(workItem, delayedResolutionManager);
                            TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, isFlushRequired);
                        }
                        else
                        {
                            ImportSingleWorkItem(logWriter, delayedResolutionManager, workItem, importContext);
                        }
                    }
                    catch (Exception importException) when (importContext.CollectImportErrors)
                    {
                        CollectException(importException, importContext, logWriter);
                    }
                }

                if (!importContext.AmlBatchMode)
                {
                    try
                    {
                        PostWorkItem(logWriter, workItem);
                    }
                    catch (Exception postWorkItemException) when (importContext.CollectImportErrors)
                    {
                        CollectException(postWorkItemException, importContext, logWriter);
                    }
                }
            }

            if (importContext.AmlBatchMode)
            {
                try
                {
                    TryToFlushAmlBatch(packsDom, langsToSkip, logWriter, delayedResolutionManager, importContext, true);
                }
                catch (Exception batchException) when (importContext.CollectImportErrors)
                {
                    CollectException(batchException, importContext, logWriter);
                }
            }

            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("DelayedResolutionOfUnresolvedReferences");
            statusMessage.Execute();
            Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("DelayedResolutionOfUnresolvedReferences"));

            try
            {
                delayedResolutionManager.ExecuteDelayedResolution(ItemHelper, logWriter);
                Console.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("Completed"));
                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("Completed"));
                statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
                statusMessage.Execute();
            }
            catch (Exception exception) when (importContext.CollectImportErrors)
            {
                CollectException(exception, importContext, logWriter);
            }
        }

        /// <summary>
        /// Entry point for importing manifest packages. It opens the log for appending and routes
        /// the shared wrapper's path log to it. It reads the package definitions on the server,
        /// orders the requested packages by the manifest (logging the messages for old installed
        /// versions), and imports each one through ImportPackage. It returns 0 on completion, 1
        /// when there is nothing to import or an error was not collected, and the collected-error
        /// count when collected errors end the run.
        /// </summary>
        public int ImportSolutions(ICollection packagesToImportList, SUImportContext importContext)
        {
            if (importContext == null)
            {
                throw new ArgumentNullException(nameof(importContext));
            }

            _progressState = (int)ProgressStates.InProgress;


            var statusMessage = _messagesFactory.GetStatusMessage();

            using (StreamWriter commonLogStream = iOWrapper.NewStreamWriter(_context.LogFilePath, true))
            {
                SetIoWrapperLogger((msg) => commonLogStream.WriteLine(msg));
                try
                {
                    LogInputParameters(commonLogStream, importContext: importContext);
                    commonLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("StartOfImportingPackages"));

                    var packsDom = GetSolutions2Xml();

                    var oldVersInstalledPacks = new ArrayList();

                    // Orders the requested packages for import and fills oldVersInstalledPacks
                    // with messages that are written to the log below.
                    ICollection packagesInImportOrder = ManifestFile.GetPackageNamesInImportOrder(packagesToImportList, packsDom, oldVersInstalledPacks);

                    if (oldVersInstalledPacks.Count > 0)
                    {
                        foreach (string pp in oldVersInstalledPacks)
                        {
                            commonLogStream.WriteLine(pp);
                        }
                    }

                    if (packagesInImportOrder.Count == 0)
                    {
                        return 1; //No packages to import
                    }

                    foreach (string packageName in packagesInImportOrder)
                    {
                        ImportPackage(importContext, commonLogStream, packageName);
                    }                 
                    // With collecting on, ImportPackage stores package failures in
                    // _collectedExceptions instead of throwing, so all of them are raised here
                    // together for the handler below.
                    if (importContext.CollectImportErrors && _collectedExceptions.Any())
                    {
                        throw new AggregateException(_collectedExceptions.ToArray());
                    }
                }
                catch (AggregateException exception) when (importContext.CollectImportErrors)
                {
                    // Builds a two-level report: each package failure's message, then, when its
                    // inner exception is an AggregateException, each item-level error after blank
                    // lines, each also written to the log. For example, package A failing with two
                    // item errors gives A's message followed by both item messages.
                    LogError(exception, commonLogStream);

                    var errorNotificationBuilder = new StringBuilder();
                    errorNotificationBuilder.AppendLine();
                    foreach (var innerException in exception.InnerExceptions)
                    {
                        errorNotificationBuilder.AppendLine(innerException.Message);
                        if (innerException.InnerException is AggregateException innerAggregate)
                        {
                            foreach (var packageException in innerAggregate.InnerExceptions)
                            {
                                errorNotificationBuilder.AppendLine();
                                errorNotificationBuilder.AppendLine();
                                LogError(packageException, commonLogStream);
                                errorNotificationBuilder.AppendLine(packageException.Message);
                            }
                        }
                    }
                    var errorMessage = _messagesFactory.GetErrorMessage();
                    errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", errorNotificationBuilder.ToString());
                    errorMessage.Execute();
                    return _collectedExceptionsCount;
                }
                catch (Exception exception)
                {
                    // Any other exception, or an AggregateException when collecting is off, is
                    // logged and shown, and the result is 1.
                    LogError(exception, commonLogStream);
                    var errorMessage = _messagesFactory.GetErrorMessage();
                    errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", exception.Message);
                    errorMessage.Execute();
                    return 1;
                }
                finally
                {
                    SetIoWrapperLogger(null);
                }
            }

            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
            statusMessage.Execute();
            _progressState = (int)ProgressStates.Idle;
            return 0;
        }

        /// <summary>
        /// Records one error for the current package, raises the lifetime count, shows the error
        /// and logs it. Once the count reaches the threshold, it throws an AggregateException of
        /// this package's errors. That exception escapes the catch blocks of the import procedure
        /// and ends it.
        /// </summary>
        private void CollectException(Exception collectedException, SUImportContext importContext, StreamWriter logWriter)
        {
            _collectedPackageExceptions.Add(collectedException);
            _collectedExceptionsCount++;

            var errorMessage = _messagesFactory.GetErrorMessage();
            errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", collectedException.Message);
            errorMessage.Execute();

            LogError(collectedException, logWriter);

            if (IsCollectImportErrorsThresholdExceeded(importContext))
            {
                throw new AggregateException(_collectedPackageExceptions.ToArray());
            }
        }

        /// <summary>
        /// Entry point for the all-at-once import. It builds Package entries from the manifest's
        /// package names and Unpackaged entries from its unpackaged folder paths, then runs
        /// ImportAllItems. It returns 1 when both lists are empty or on error, and otherwise
        /// ImportAllItems' result; the completed status is shown only when that result is 0.
        /// </summary>
        public int ImportAllItemsFromDirectories(SUImportContext importContext)
        {
            if (importContext == null)
            {
                throw new ArgumentNullException(nameof(importContext));
            }

            var result = 0;
            _progressState = (int)ProgressStates.InProgress;


            var statusMessage = _messagesFactory.GetStatusMessage();
            using (StreamWriter commonLogStream = iOWrapper.NewStreamWriter(_context.LogFilePath, true))
            {
                SetIoWrapperLogger((msg) => commonLogStream.WriteLine(msg));
                try
                {
                    LogInputParameters(commonLogStream, importContext: importContext);
                    commonLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("StartOfImportingPackages"));

                    // A deferred query: GetSolutionPath runs whenever packages is enumerated (here
                    // by Any and later by the import steps), so a bad package path throws on first
                    // use inside this try.
                    var packages = ManifestFile.GetAllPackageNames().Cast<string>().Select(pkg => new Package
                        {
                            Name = pkg,
                            FolderPath = GetSolutionPath(pkg, _strPath2MfFileDir, ManifestFile)
                        });

                    // A relative path such as "Extra" is combined with the manifest folder D to
                    // give D/Extra; rooted paths are kept as they are.
                    var unpackaged = ManifestFile.GetUnpackagedFoldersPaths().Select(
                        p => new Unpackaged { FolderPath = Path.IsPathRooted(p) ? p : Path.Combine(_strPath2MfFileDir, p) });
                    
                    if (!packages.Any() && !unpackaged.Any())
                    {
                        return 1; //No packages to import
                    }

                    result = ImportAllItems(importContext, commonLogStream, packages, unpackaged);
                }
                catch (Exception exception)
                {
                    LogError(exception, commonLogStream);
                    var errorMessage = _messagesFactory.GetErrorMessage();
                    errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", exception.Message);
                    errorMessage.Execute();
                    return 1;
                }
                finally
                {
                    SetIoWrapperLogger(null);
                }
            }
            // Reached only when ImportAllItems returned; a non-zero result is the collected-error
            // count, so the completed status is not shown.
            if (result == 0)
            {
                statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
                statusMessage.Execute();
            }
            _progressState = (int)ProgressStates.Idle;
            return result;
        }

        /// <summary>
        /// Imports one package and records its release status: 0 before the import, 1 after
        /// success, 2 on failure. Cancellation and collected item errors become an
        /// AggregateException. In collect mode the package failure is wrapped, added to
        /// _collectedExceptions, and the caller moves on unless the run was cancelled or the
        /// threshold was reached. Otherwise status 2 is written and an InvalidOperationException
        /// propagates.
        /// </summary>
        private void ImportPackage(SUImportContext importContext, StreamWriter commonLogStream, string packageName)
        {
            // Flushing the common writer first keeps its buffered text ahead of the lines the
            // package writer adds to the same stream.
            commonLogStream.Flush();
            // The writer shares the common log's stream, using UTF-8 and a 1024-byte buffer, and
            // leaveOpen is true so disposing it does not close that stream.
            using (var perPackageLogStream = new StreamWriter(commonLogStream.BaseStream, Encoding.UTF8, 1024, true))
            {
                SetIoWrapperLogger((msg) => perPackageLogStream.WriteLine(msg));
                try
                {
                    perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("StartOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                    try
                    {
                        perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("UpdatingPackageNamePackageToInprogressReleaseStatus", packageName));
                        ItemHelper.WriteReleaseData(packageName, 0, importContext.Release, importContext.Description);
                        ImportProc(packageName, perPackageLogStream, importContext);


                        // ImportProc returns quietly when cancelled, so the cancelled state is
                        // turned into an exception here. In collect mode it joins the package's
                        // errors and fails the package.
                        if (_progressState == (int)ProgressStates.Cancelled)
                        {
                            var operationCanceledException = new OperationCanceledException(ResourceManager.ResourceManagerInstance.GetMessage("ImportWasCanceledByUser"));
                            if (importContext.CollectImportErrors)
                            {
                                _collectedPackageExceptions.Add(operationCanceledException);
                            }
                            else
                            {
                                throw operationCanceledException;
                            }
                        }

                        if (importContext.CollectImportErrors && _collectedPackageExceptions.Any())
                        {
                            throw new AggregateException(_collectedPackageExceptions.ToArray());
                        }

                        perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("UpdatingPackageNamePackageToSuccessReleaseStatus", packageName));
                        ItemHelper.WriteReleaseData(packageName, 1, importContext.Release, importContext.Description);
                    }
                    catch (CItemException ciItemException) when (importContext.CollectImportErrors)
                    {
                        // A CItemException that escaped collection, for example from the
                        // release-status write or from loading the package, is added to the
                        // package's errors and raised as an aggregate so the handler below records
                        // it like the others.
                        _collectedPackageExceptions.Add(ciItemException);
                        throw new AggregateException(_collectedPackageExceptions.ToArray());
                    }
                }                
                catch (AggregateException exception) when (importContext.CollectImportErrors)
                {
                    // Starts as the caught aggregate. It is replaced only if writing the failed
                    // status also fails.
                    var shadowException = exception;
                    perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("UpdatingPackageNamePackageToFailedReleaseStatus", packageName));
                    try
                    {
                        // If writing status 2 fails, that error joins the package's errors and a
                        // new aggregate over all of them becomes the inner exception.
                        ItemHelper.WriteReleaseData(packageName, 2, importContext.Release, importContext.Description);
                    }
                    catch (CItemException ciItemUpdateFailedStatusException)
                    {
                        _collectedPackageExceptions.Add(ciItemUpdateFailedStatusException);
                        shadowException = new AggregateException(_collectedPackageExceptions);
                    }

                    var e = new InvalidOperationException(Environment.NewLine + ResourceManager.ResourceManagerInstance.GetMessage("ImportPackagePackageNameFailedWithMessageUpdatingPackageNameToFailedReleaseStatus", packageName, exception.Message, packageName) + Environment.NewLine, (Exception)shadowException);
                    _collectedExceptions.Add(e);
                    // Raises every package failure so far when the run was cancelled or the
                    // threshold was reached. Otherwise this package stays recorded and
                    // ImportSolutions continues with the next package.
                    if (_progressState == (int)ProgressStates.Cancelled || IsCollectImportErrorsThresholdExceeded(importContext))
                    {
                        throw new AggregateException(_collectedExceptions.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    // Non-collect path: status 2 is written, then the failure is wrapped with the
                    // package name and rethrown. An error from this status write replaces the
                    // original error.
                    perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("UpdatingPackageNamePackageToFailedReleaseStatus", packageName));
                    ItemHelper.WriteReleaseData(packageName, 2, importContext.Release, importContext.Description);
                    throw new InvalidOperationException(Environment.NewLine + ResourceManager.ResourceManagerInstance.GetMessage("ImportPackagePackageNameFailedWithMessageUpdatingPackageNameToFailedReleaseStatus", packageName, ex.Message, packageName) + Environment.NewLine, ex);
                }
                finally
                {
                    // The logger is cleared before this writer is disposed, so path messages are
                    // never sent to a closed writer.
                    SetIoWrapperLogger(null);
                    perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("EndOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                    perPackageLogStream.Flush();
                }
            }

        }

        /// <summary>
        /// Runs ImportProcForAllItems with its log buffered in memory and copies it into the common
        /// log in finally, so the run's log arrives as one block. The release status of every
        /// package goes to 0 before the run, 1 after success and 2 on an uncollected failure. It
        /// returns 0 on success and the collected-error count when collected errors end the run;
        /// other failures are rethrown as InvalidOperationException.
        /// </summary>
        private int ImportAllItems(SUImportContext importContext, StreamWriter commonLogStream, IEnumerable<Package> packages, IEnumerable<Unpackaged> unpackaged)
        {
            // The memory stream collects the whole run's log. It is decoded and written to the
            // common log even when the run throws.
            using (var perPackageLogStreamStream = new MemoryStream())
            {
                using (var perPackageLogStream = new StreamWriter(perPackageLogStreamStream))
                {
                    SetIoWrapperLogger((msg) => perPackageLogStream.WriteLine(msg));
                    try
                    {
                        perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("StartOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));

                        // Every manifest package is set in progress up front, because this mode
                        // imports all of them as one run.
                        WritePackagesReleaseStatusToDb(packages, 0, importContext.Release, importContext.Description, perPackageLogStream);

                        ImportProcForAllItems(packages, unpackaged, perPackageLogStream, importContext);

                        if (_progressState == (int)ProgressStates.Cancelled)
                        {
                            var operationCanceledException = new OperationCanceledException(ResourceManager.ResourceManagerInstance.GetMessage("ImportWasCanceledByUser"));
                            if (importContext.CollectImportErrors)
                            {
                                _collectedPackageExceptions.Add(operationCanceledException);
                            }
                            else
                            {
                                throw operationCanceledException;
                            }
                        }

                        if (importContext.CollectImportErrors && _collectedPackageExceptions.Any())
                        {
                            throw new AggregateException(_collectedPackageExceptions.ToArray());
                        }

                        WritePackagesReleaseStatusToDb(packages, 1, importContext.Release, importContext.Description, perPackageLogStream);
                    }
                    catch (AggregateException exception) when (importContext.CollectImportErrors)
                    {
                        LogError(exception, commonLogStream);
                        var errorNotificationBuilder = new StringBuilder();
                        errorNotificationBuilder.AppendLine();
                        foreach (var innerException in exception.InnerExceptions)
                        {
                            errorNotificationBuilder.AppendLine(innerException.Message);
                            if (innerException.InnerException is AggregateException innerAggregate)
                            {
                                foreach (var packageException in innerAggregate.InnerExceptions)
                                {
                                    errorNotificationBuilder.AppendLine();
                                    errorNotificationBuilder.AppendLine();
                                    LogError(packageException, commonLogStream);
                                    errorNotificationBuilder.AppendLine(packageException.Message);
                                }
                            }
                        }
                        var errorMessage = _messagesFactory.GetErrorMessage();
                        errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", errorNotificationBuilder.ToString());
                        errorMessage.Execute();
                        return _collectedExceptionsCount;
                    }
                    catch (Exception ex)
                    {
                        WritePackagesReleaseStatusToDb(packages, 2, importContext.Release, importContext.Description, perPackageLogStream);
                        throw new InvalidOperationException(Environment.NewLine + ResourceManager.ResourceManagerInstance.GetMessage("ImportFailedWithMessage", ex.Message) + Environment.NewLine, ex);
                    }
                    finally
                    {
                        SetIoWrapperLogger(null);
                        perPackageLogStream.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("EndOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                        perPackageLogStream.Flush();
                        // GetBuffer can be larger than the data written, so only Length bytes are
                        // decoded. A StreamWriter without an explicit encoding writes UTF-8
                        // without a byte order mark, which matches this decode.
                        var output = Encoding.UTF8.GetString(perPackageLogStreamStream.GetBuffer(), 0, (int)perPackageLogStreamStream.Length);
                        commonLogStream.Write(output);
                    }
                }

            }

            return 0;
        }

        /// <summary>
        /// For each package, logs the message for the status code and writes the status, release
        /// and description. Only the codes 0, 1 and 2 have messages.
        /// </summary>
        private void WritePackagesReleaseStatusToDb(IEnumerable<Package> packages, int status, string release, string description, StreamWriter log)
        {
            foreach (var packageName in packages.Select(p => p.Name)) 
            {
                log.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage(packageStatusMessages[status], packageName));
                ItemHelper.WriteReleaseData(packageName, status, release, description);
            }
        }

        /// <summary>
        /// Turns on AutoFlush for the writer, so this line and every later write reach the stream
        /// at once. Only the exception message is logged, not the stack trace.
        /// </summary>
        internal static void LogError(Exception ex, StreamWriter logWriter)
        {
            logWriter.AutoFlush = true;
            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessageEnd", ex.Message));
        }

        /// <summary>
        /// Exports one package's items in parallel, up to MaxParallelism workers. Each worker
        /// checks for cancellation, shows "Item i of n", and asks the helper to package the item
        /// for this package. References to unknown packages are collected unless the setting is
        /// DoNotRemove. CItemException handling runs under a lock. After the loop, unless the
        /// export was cancelled, removed references are logged and may also be shown as a warning.
        /// </summary>
        private void ExportProc(SUExportContext exportContext, string dir2Import, Hashtable exportElements, string solutionName, TextWriter logWriter, ConcurrentDictionary<string, Lazy<Item>> requestDictionary, Dictionary<string, HashSet<string>> packageElementIdsByElementType)
        {
            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ExportSolutionName", solutionName));
            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("StartOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));

            int cnt = exportElements.Count;

            // Sets the helper's output folder, which all workers of this call share. Packages are
            // exported one after another, so each call sets its own folder.
            if (dir2Import != null)
                ItemHelper.Folder = dir2Import;
            // One table is shared by every parallel worker. Null turns off collecting removed
            // references.
            Hashtable excludedRefs = exportContext.RefToUnknownPacks == ReferencesToUnknownPackages.DoNotRemove ? null : new Hashtable();

            var maxParallelism = exportContext.MaxParallelism;
            var progressLogger = new ProgressStreamLogger(logWriter);
            progressLogger.Start();
            try
            {
                // ToArray takes a fixed copy of the items. The overload with an index gives each
                // worker the zero-based position of its item.
                Parallel.ForEach(exportElements.Values.Cast<ExportItem>().ToArray(),
                new ParallelOptions { MaxDegreeOfParallelism = maxParallelism },
                (item, loop, currentIndex) =>
                {
                    var statusMessage = _messagesFactory.GetStatusMessage();
                    // The first worker to see the cancelled state writes the end messages under
                    // the lock and stops the loop; workers already running finish their items.
                    if (_progressState == (int)ProgressStates.Cancelled)
                    {
                        lock(cancelLockObj)
                        {
                            progressLogger.Complete();
                            loop.Stop();
                            var message = ResourceManager.ResourceManagerInstance.GetMessage("ExportWasCanceledByUser");
                            statusMessage.Text = message;
                            statusMessage.Execute();
                            logWriter.WriteLine(message);
                            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("EndOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                        }
                        return;
                    }

                    // The pre-increment makes the index one-based, so the first item shows "1 of
                    // n". Workers run in an order Parallel.ForEach chooses, so numbers may appear
                    // out of order.
                    var progressMessage = ResourceManager.ResourceManagerInstance.GetMessage("ItemIndexOfCountTypeNameKeyedName", (++currentIndex).ToString(CultureInfo.InvariantCulture), cnt.ToString(CultureInfo.InvariantCulture), item.typeName,
                        item.keyedName);
                    statusMessage.Text = progressMessage;
                    statusMessage.Execute();
                    try
                    {
                        ItemHelper.PackageItem(item, solutionName, exportContext.sLevel, excludedRefs, _context.Action, _context.Languages, requestDictionary, packageElementIdsByElementType);
                        progressLogger.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ItemIdKeyedNameTypeSuccessfullyExported", item.idName, item.keyedName, item.typeName));
                    }
                    catch (CItemException e)
                    {
                        lock(exportErrorHandlingLockObj)
                        {
                            // When another worker has already cancelled, later errors are dropped
                            // without messages.
                            if (_progressState == (int)ProgressStates.Cancelled)
                            {
                                return;
                            }

                            // True when ExportContinueOnErrors is false. The progress logger is
                            // then completed, the user gets question-style messages, the state
                            // becomes Cancelled and the loop stops. When the option is on,
                            // warnings are shown instead and the other items go on exporting.
                            var isContinueExport = !exportContext.ExportContinueOnErrors;
                            if (isContinueExport)
                            {
                                progressLogger.Complete();
                            }

                            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfExportingItemIdKeyedNameType", item.idName, item.keyedName, item.typeName);
                            statusMessage.Execute();

                            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfExportingItemIdKeyedNameType", item.idName, item.keyedName, item.typeName));

                            // When the error carries fault AML, it is logged with the other
                            // details and also shown to the user in a separate message.
                            if (string.IsNullOrEmpty(e.faultAMLError))
                            {
                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageStringDetailCode", e.faultstring, e.faultdetail, e.faultcode.ToString(CultureInfo.InvariantCulture)));
                            }
                            else
                            {
                                logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageStringDetailCodeAML", e.faultstring, e.faultdetail, e.faultcode.ToString(CultureInfo.InvariantCulture), e.faultAMLError));
                                var messageFaultAML = isContinueExport ? _messagesFactory.GetErrorMessageQuestion() : _messagesFactory.GetWarningMessage();
                                messageFaultAML.Text = ResourceManager.ResourceManagerInstance.GetMessage("faultAMLMessage", e.faultAMLError);
                                messageFaultAML.Execute();
                            }
                            var message = isContinueExport ? _messagesFactory.GetErrorMessageQuestion() : _messagesFactory.GetWarningMessage();
                            message.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageStringDetailCodeAbortCurrentExportOfSolutionName", e.faultstring, e.faultdetail, e.faultcode.ToString(CultureInfo.InvariantCulture), solutionName);

                            message.Execute();
                            if (isContinueExport)
                            {
                                _progressState = (int)ProgressStates.Cancelled;
                            }
                            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("EndOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                            statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
                            statusMessage.Execute();

                            if (isContinueExport)
                            {
                                loop.Stop();
                            }
                        }
                    }
                });
            }
            finally
            {
                progressLogger.Complete();
                progressLogger.Dispose();
            }

            // A cancelled export skips the removed-reference report and the end lines, which the
            // cancelling worker has already written.
            if (_progressState == (int)ProgressStates.Cancelled)
            {
                return;
            }

            // Each removed reference is logged as a block marked with RemovedRefError, followed by
            // its From, To and Reason. Only the RemoveWithWarning setting also shows a warning.
            if (excludedRefs != null && excludedRefs.Count > 0)
            {
                foreach (RemovedReference rr in excludedRefs.Values)
                {
                    logWriter.WriteLine("\n --- {0} ---", RemovedRefError);
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("From", rr.From));
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("To", rr.To));
                    logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("Reason", rr.Reason));
                }

                if (exportContext.RefToUnknownPacks == ReferencesToUnknownPackages.RemoveWithWarning)
                {
                    var message = _messagesFactory.GetWarningMessage();
                    message.Text = ResourceManager.ResourceManagerInstance.GetMessage(
                        "ThereAreReferencesToUnknownPackagesThatWereRemovedDuringTheExportOfThePackageSolutionNameSeeLogFileForMoreDetailsSearchForWordsRemovedRefError",
                        solutionName,
                        RemovedRefError);
                    message.Execute();
                }
            }

            logWriter.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("EndOfExecutionDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
            var completedMessage = _messagesFactory.GetStatusMessage();
            completedMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("Completed");
            completedMessage.Execute();
        }

        /// <summary>
        /// Builds a table with one entry for every package definition on the server, keyed by
        /// package name. Packages named in the manifest file get their elements keyed by element
        /// id, each as an ExportItem with keyed name, id and type; other packages get an empty
        /// table. It returns null when the manifest file does not exist. A repeated element id
        /// within one package throws from Hashtable.Add.
        /// </summary>
        public Hashtable GenerateHashtableFromManifest(string manifestFilePath)
        {
            if (!iOWrapper.FileExists(manifestFilePath))
                return null;
            XmlDocument manifestDom = iOWrapper.XmlDocumentLoad(manifestFilePath);
            var exportFull = new Hashtable();

            //Create DOM of the package system
            XmlDocument packsDom = GetSolutions2Xml();

            XmlNodeList subPacks = packsDom.SelectNodes("//Item[@type='PackageDefinition']/name");

            for (var i = 0; i < subPacks.Count; i++)
            {
                var elements = new Hashtable();
                var subName = subPacks[i].InnerText;

                var xPath = string.Format(CultureInfo.InvariantCulture, "//package[@name='{0}']", subName);
                // Only packages listed in the manifest get their elements filled in; the others
                // still get an entry, with an empty table, below.
                if (manifestDom.SelectSingleNode(xPath) != null)
                {
                    XmlNodeList relements = packsDom.SelectNodes(".//Item[@type='PackageDefinition' and name='" + subName + "']/Relationships/Item[@type='PackageGroup']/Relationships/Item[@type='PackageElement']");

                    for (var j = 0; j < relements.Count; j++)
                    {
                        string idName = relements[j].SelectSingleNode("element_id").InnerText;
                        string keyedName = relements[j].SelectSingleNode("name").InnerText;
                        string typeName = relements[j].SelectSingleNode("element_type").InnerText;
                        elements.Add(idName, new ExportItem(keyedName, idName, typeName));
                    }
                }

                exportFull.Add(subName, elements);
            }
            return exportFull;
        }

        /// <summary>
        /// Exports, for each depended-on package, the elements that exported packages reference in
        /// it. Each gets a freshly created output folder and an ExportProc call, and the loop stops
        /// after a cancelled package. Because the folder is recreated, a package already exported
        /// as a selected package has its folder replaced.
        /// </summary>
        private void ExportReferencedElements(SUExportContext exportContext, Hashtable relements, TextWriter logWriter, ConcurrentDictionary<string, Lazy<Item>> requestDictionary, Dictionary<string, HashSet<string>> packageElementIdsByElementType)
        {
            foreach (string subPackageName in relements.Keys)
            {
                string dir2Import = CreateOutputDir(subPackageName);

                var statusMessage = _messagesFactory.GetCurrentPackageMessage();
                statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ExportingReferencedItemsFromPackageName", subPackageName);
                statusMessage.Execute();

                ExportProc(exportContext, dir2Import, (Hashtable)relements[subPackageName], subPackageName, logWriter, requestDictionary, packageElementIdsByElementType);
                if (_progressState == (int)ProgressStates.Cancelled)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Standard packages, as ExportImportBase decides, turn dots into folder levels, so "a.b.c"
        /// becomes a/b/c. Other packages use the text after the last dot plus "Import", so
        /// "com.x.MyPkg" becomes MyPkg/Import. The result sits under the working directory, and an
        /// existing folder is deleted with its contents first, so each call starts empty.
        /// </summary>
        private string CreateOutputDir(string packageName)
        {
            string outDir;
            if (ExportImportBase.IsStandardPackage(packageName))
                outDir = packageName.Replace('.', Path.DirectorySeparatorChar);
            else
            {
                // The pattern takes the last run of non-dot characters. A name without dots
                // matches whole, and a name ending in a dot has no match, which gives just
                // "Import".
                var reg = new Regex("([^\\.]+)$", RegexOptions.IgnoreCase);
                outDir = Path.Combine(reg.Match(packageName).Groups[1].ToString(), "Import");
            }
            string dir = Path.Combine(_context.WorkingDirectory, outDir);
            if (iOWrapper.DirectoryExists(dir))
                iOWrapper.DirectoryDelete(dir, true);
            iOWrapper.DirectoryCreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Adds an element to its package's table, creating the table on first use. An element
        /// already present by id is not added again, so a reference found from several packages is
        /// exported once.
        /// </summary>
        private static void AddToRefsForExport(IDictionary refsToExport, string packageName, ExportItem relem)
        {
            var htRelem = refsToExport.Contains(packageName) ? (Hashtable)refsToExport[packageName] : null;
            if (htRelem == null)
            {
                htRelem = new Hashtable();
                refsToExport.Add(packageName, htRelem);
            }

            if (!htRelem.Contains(relem.idName))
                htRelem.Add(relem.idName, relem);
        }

        /// <summary>
        /// Fetches the server's package definitions through the helper. A null result shows a
        /// warning and returns null. A CItemException shows an error, appends it to the log file
        /// and returns null. Other exceptions propagate.
        /// </summary>
        public XmlDocument GetSolutions2Xml()
        {
            var warningMessage = _messagesFactory.GetWarningMessage();
            var errorMessage = _messagesFactory.GetErrorMessage();
            try
            {
                var dom = ItemHelper.getSolutions();
                if (dom == null)
                {
                    warningMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("TheDatabaseContainsNoPackageDefinitionsPleaseSelectAnotherDatabaseAndTryAgain");
                    warningMessage.Execute();
                    return null;
                }
                return dom;
            }
            catch (CItemException e)
            {
                // Fault string, detail and code are shown and also written straight to the log
                // file through a writer of its own.
                errorMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageStringDetailCode", e.faultstring, e.faultdetail, e.faultcode.ToString(CultureInfo.InvariantCulture));
                errorMessage.Execute();
                using (var sw = new StreamWriter(_context.LogFilePath, true))
                {
                    sw.WriteLine(ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageStringDetailCode", e.faultstring, e.faultdetail, e.faultcode.ToString(CultureInfo.InvariantCulture)));
                }
                return null;
            }
        }

        /// <summary>
        /// selItemsTable maps a package name to a Hashtable of ExportItems. For each non-empty
        /// package it adds a manifest node with dependsOn entries and the referenced elements,
        /// recreates the output folder and runs ExportProc. Referenced elements are exported
        /// afterwards when requested. The request cache and the element-id map are shared by all
        /// packages. The manifest is saved as imports.mf in finally, even after an error or a
        /// cancel.
        /// </summary>
        public void ExportSolutions(SUExportContext exportContext, Hashtable selItemsTable)
        {
            if (exportContext == null)
            {
                throw new ArgumentNullException(nameof(exportContext));
            }

            if (selItemsTable == null)
            {
                throw new ArgumentNullException(nameof(selItemsTable));
            }

            // Synchronized, because ExportProc's parallel workers write to this log at the same
            // time.
            using (TextWriter logWriter = TextWriter.Synchronized(iOWrapper.NewStreamWriter(_context.LogFilePath, true)))
            {
                LogInputParameters(logWriter, exportContext);
                var dom = GetSolutions2Xml();
                // Built once from the server's package definitions and shared by every export
                // call.
                var packageElementIdsByElementTypeMap = GetPackageElementIdsByElementTypeMap(dom);
                string manFilePath = Path.Combine(_context.WorkingDirectory, "imports.mf");

                var statusMessage = _messagesFactory.GetCurrentPackageMessage();
                var man = new ManifestFile();
                try
                {
                    _progressState = (int)ProgressStates.InProgress;

                    var packageDependencies = new Hashtable();
                    var amlRequestDictionary = new ConcurrentDictionary<string, Lazy<Item>>();
                    IDictionaryEnumerator myEnumerator = selItemsTable.GetEnumerator();
                    while (myEnumerator.MoveNext())
                    {
                        // Sleep(0) gives up the rest of the time slice between packages.
                        Thread.Sleep(0);
                        var pair = (Hashtable)myEnumerator.Value;
                        string pname = (string)myEnumerator.Key;
                        //Don't add node for package if it has 0 item of interest
                        if (pair.Count == 0)
                            continue;
                        var packageNode = man.AddPackage(pname);
                        var pkgEditor = new PackageDefinitionManager(ItemHelper, pname, false);

                        //Add dependsOn nodes to 
                        XmlNodeList temp = dom.SelectNodes(".//Item[@type='PackageDefinition' and name='" + pname + "']/Relationships/Item[@type='PackageDependsOn']/name");
                        // Each dependsOn name gets a manifest node. The elements
                        // FindReferencedElements returns for that dependency are recorded under it
                        // and, when referenced items are exported, queued for that package.
                        for (var i = 0; i < temp.Count; i++)
                        {
                            string dependsName = temp[i].InnerText;
                            if (!string.IsNullOrEmpty(dependsName))
                            {
                                var dependsNode = man.AddDependsOn(packageNode, dependsName);

                                foreach (ExportItem relem in pkgEditor.FindReferencedElements(dependsName))
                                {
                                    man.AddReferencedElement(dependsNode, relem);
                                    if (exportContext.bExportReferencedItems)
                                        AddToRefsForExport(packageDependencies, dependsName, relem);
                                }
                            }
                        }

                        // The package's folder is deleted and created again before export, so old
                        // files of the package do not remain.
                        string dir2Import = CreateOutputDir(pname);

                        statusMessage.Text = ResourceManager.ResourceManagerInstance.GetMessage("ExportingPackagePackageName", pname);
                        statusMessage.Execute();

                        ExportProc(exportContext, dir2Import, pair, pname, logWriter, amlRequestDictionary, packageElementIdsByElementTypeMap);
                        if (_progressState == (int)ProgressStates.Cancelled)
                        {
                            break;
                        }
                    }

                    // Runs after the selected packages, also after a cancel. ExportProc then stops
                    // at its first item because the state is still Cancelled.
                    if (packageDependencies.Count > 0)
                        ExportReferencedElements(exportContext, packageDependencies, logWriter, amlRequestDictionary, packageElementIdsByElementTypeMap);

                    //Reset message 
                    statusMessage.Text = string.Empty;
                    statusMessage.Execute();
                }
                catch (ThreadAbortException e)
                {
                    // A thread abort is shown and logged here as a warning. The runtime raises it
                    // again at the end of the handler.
                    var innerMessage = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", e.Message);
                    var warningMessage = _messagesFactory.GetWarningMessage();
                    warningMessage.Text = innerMessage;
                    warningMessage.Execute();
                    logWriter.WriteLine(innerMessage);
                }
                catch (AggregateException e)
                {
                    // Flatten lifts nested aggregates, so the warning lists only leaf messages,
                    // one per line.
                    string innerMessages = string.Join(Environment.NewLine, e.Flatten().InnerExceptions.Select(e => e.Message));

                    var innerMessage = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", innerMessages);
                    var warningMessage = _messagesFactory.GetWarningMessage();
                    warningMessage.Text = innerMessage;
                    warningMessage.Execute();
                    logWriter.WriteLine(innerMessage);
                }
                catch (SystemException e)
                {
                    // Other system exceptions are shown and logged as warnings, not rethrown.
                    // Exceptions that do not derive from SystemException propagate after finally.
                    var innerMessage = ResourceManager.ResourceManagerInstance.GetMessage("ErrorMessageMessage", e.Message);
                    var warningMessage = _messagesFactory.GetWarningMessage();
                    warningMessage.Text = innerMessage;
                    warningMessage.Execute();
                    logWriter.WriteLine(innerMessage);
                }
                finally
                {
                    // The state returns to Idle and the manifest is saved whether the export
                    // completed, was cancelled or failed.
                    _progressState = (int)ProgressStates.Idle;
                    man.Save(manFilePath);
                }
            }
        }

        /// <summary>
        /// Applies database update patches as the root user. It checks the login name, the
        /// configured paths and the server user, reads the updates from the manifest, then gets or
        /// creates a tracking item for the target release. Each update file is applied in order
        /// through the ApplyUpdate action and linked to the tracking item. Any failed update makes
        /// the final status "2", which is written to the tracking item. Errors outside the
        /// per-update handling are logged and rethrown.
        /// </summary>
        public void ApplyDBUpdateManifest(DBUpdateConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            using (var logWriter = iOWrapper.NewStreamWriter(_context.LogFilePath, true))
            {
                var statusMessage = _messagesFactory.GetStatusMessage();
                var errorMessage = _messagesFactory.GetErrorMessage();
                SetIoWrapperLogger((msg) => logWriter.WriteLine(msg));
                try
                {
                    LogInputParameters(logWriter, import: null, dBUpdateConfig: config);
                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("StartOfImportingDBPackages"), statusMessage, logWriter);
                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("StartDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);

                    // Only the exact lowercase login name "root" passes; the server-side checks
                    // follow.
                    if (_context.UserName != "root")
                        throw new ArgumentException(ResourceManager.ResourceManagerInstance.GetMessage("LoginNameIsNotRootCheckYourConfigFile", _context.UserName));

                    ValidateInputParrameters(config);
                    ValidateRootUser();

                    var dbUpdateManifestXml = iOWrapper.XmlDocumentLoad(config.DBUpdatedManifestFilePath);
                    string innovatorVersionString = (dbUpdateManifestXml.SelectSingleNode("//software_version")?.InnerText) ?? "00";
                    // The version is the first two characters, a dot, then the rest, so "1200"
                    // gives "12.00" and the default "00" gives "00.". Length - (Length - 2) is
                    // simply 2.
                    string innovatorVersion = innovatorVersionString.Substring(0, 2) + "." + innovatorVersionString.Substring(innovatorVersionString.Length - (innovatorVersionString.Length - 2));

                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("LoadedForUpgradeToRelease", config.DBUpdatedManifestFilePath, innovatorVersion), statusMessage, logWriter);

                    // A missing up_number, name or generation stays null. A missing order becomes
                    // -1 and sorts first. A non-numeric order makes int.Parse throw, which ends
                    // the whole run.
                    var dbUpdateNodes = dbUpdateManifestXml.SelectNodes("//updates/update").Cast<XmlNode>().Select(xmlNode =>
                        new UpdateNode() 
                        {
                            UpNumber = xmlNode["up_number"]?.InnerText,
                            Name = xmlNode["name"]?.InnerText,
                            Order = int.Parse(xmlNode["order"]?.InnerText ?? "-1", CultureInfo.InvariantCulture),
                            Generation = xmlNode["generation"]?.InnerText,
                            SoftwareVersion = xmlNode["software_version"]?.InnerText ?? "00"
                        }).ToList();


                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("ThereAreUpdates", dbUpdateNodes.Count.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);

                    // Null when no tracking item could be found or created; updates are then
                    // applied without linking.
                    var databaseUpgradeId = CreateOrGetDatabaseUpgradeItemId(logWriter, config.ToolName, innovatorVersion);

                    string databaseUpgradeStatus = "1"; // Successful
                    // OrderBy is stable, so updates with the same order value keep their manifest
                    // order.
                    foreach (var update in dbUpdateNodes.OrderBy(o => o.Order).ToList())
                    {
                        LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("StartOfImportingDBPatch", update.Name), statusMessage, logWriter);
                        LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("StartDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);

                        // The patch file is the update name plus ".xml" in the patches folder. A
                        // missing or unreadable file marks failure, and the loop goes on to the
                        // next update.
                        var updateFilePath = iOWrapper.PathCombine(config.DBPatchesFolderPath, update.Name + ".xml");
                        if (!iOWrapper.FileExists(updateFilePath))
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("FileNotFound", updateFilePath), errorMessage, logWriter);
                            databaseUpgradeStatus = "2"; // Unsuccessful
                            continue;
                        }

                        XmlDocument updateXml = null;
                        try
                        {
                            updateXml = iOWrapper.XmlDocumentLoad(updateFilePath);
                        }
                        catch (Exception ex)
                        {
                            LogTrace(ex.Message, errorMessage, logWriter);
                            databaseUpgradeStatus = "2"; // Unsuccessful
                            continue;
                        }

                        // The file's contents follow Number, Name and Generation inside one Item
                        // element sent as the action request.
                        string amlToApply = string.Format(CultureInfo.InvariantCulture, "<Item><Number>{0}</Number><Name>{1}</Name><Generation>{2}</Generation>{3}</Item>",
                            update.UpNumber, update.Name, update.Generation, updateXml.InnerXml
                        );
                        LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(amlToApply, logWriter)), statusMessage, logWriter);
                        
                        // An error result or an empty result marks failure. Only a non-empty
                        // result has an id that can be linked.
                        Item updateApplyResult = CallAction("ApplyUpdate", amlToApply);
                        if (updateApplyResult.isError())
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfImportDBPatch", XmlToPrettyXml(updateApplyResult.ToString(), logWriter)), errorMessage, logWriter);
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);
                            databaseUpgradeStatus = "2"; // Unsuccessful
                            continue;
                        }
                        else if (updateApplyResult.isEmpty())
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("CouldNotGetAppliedUpdateId"), errorMessage, logWriter);
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfImportDBPatch", XmlToPrettyXml(updateApplyResult.ToString(), logWriter)), errorMessage, logWriter);
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);
                            databaseUpgradeStatus = "2"; // Unsuccessful
                            continue;
                        }
                        else
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(updateApplyResult.ToString(), logWriter)), statusMessage, logWriter);
                            // Linking is skipped when there is no tracking item; the update still
                            // counts as applied.
                            if (!string.IsNullOrEmpty(databaseUpgradeId))
                            {
                                Item addDbUpgradePatch = ItemHelper.Inn.newItem("DatabaseUpgradePatch", "add");
                                addDbUpgradePatch.setProperty("source_id", databaseUpgradeId);
                                addDbUpgradePatch.setProperty("related_id", updateApplyResult.getID());

                                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(addDbUpgradePatch.ToString(), logWriter)), statusMessage, logWriter);
                                Item addDbUpgradePatchResult = addDbUpgradePatch.apply();
                                if (addDbUpgradePatchResult.isError())
                                {
                                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfImportDatabaseUpgradePatch", XmlToPrettyXml(addDbUpgradePatchResult.ToString(), logWriter)), errorMessage, logWriter);
                                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);
                                    databaseUpgradeStatus = "2"; // Unsuccessful
                                    continue;
                                }
                                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(addDbUpgradePatchResult.ToString(), logWriter)), statusMessage, logWriter);
                            }
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("DBPatchImportedSuccessfully"), statusMessage, logWriter);
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage,logWriter);
                        }
                    }

                    // The final status stays "1" only if no update failed. It is written only when
                    // the tracking item exists, and a failure to write it is logged, not thrown.
                    if (!string.IsNullOrEmpty(databaseUpgradeId))
                    {
                        Item updateDbUpgrade = ItemHelper.Inn.newItem("DatabaseUpgrade", "edit");
                        updateDbUpgrade.setAttribute("id", databaseUpgradeId);
                        updateDbUpgrade.setProperty("upgrade_status", databaseUpgradeStatus);

                        LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(updateDbUpgrade.ToString(), logWriter)), statusMessage, logWriter);
                        Item updateDbUpgradeResult = updateDbUpgrade.apply();
                        if (updateDbUpgradeResult.isError())
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("ErrorOfImportDatabaseUpgrade", XmlToPrettyXml(updateDbUpgradeResult.ToString(), logWriter)), errorMessage, logWriter);
                        }
                        else
                        {
                            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(updateDbUpgradeResult.ToString(), logWriter)), statusMessage, logWriter);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogTrace(ex.Message, errorMessage, logWriter);
                    throw;
                }
                finally
                {
                    SetIoWrapperLogger(null);
                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndOfImportingDBPackages"), statusMessage, logWriter);
                    LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("EndDateTime", DateTime.Now.ToString(CultureInfo.InvariantCulture)), statusMessage, logWriter);
                }
            }
        }

        /// <summary>
        /// Shows the text through the given message kind and writes the same text to the log.
        /// </summary>
        static private void LogTrace(string text, Message message, StreamWriter logWriter)
        {
            message.Text = text;
            message.Execute();
            logWriter.WriteLine(text);
        }

        /// <summary>
        /// Asks the server which user is logged in and requires user_type "admin". Then it requires
        /// the user's Alias identity, and the identities named "Super User" and "Innovator Admin",
        /// to carry the fixed ids written in this method. Any mismatch or server error throws,
        /// which stops the update before any patch is applied.
        /// </summary>
        private void ValidateRootUser()
        {
            var userValidationResponse = CallAction("ValidateUser", "<Empty/>");
            if (userValidationResponse.isError()) 
            { 
                throw new Exception(userValidationResponse.getErrorString());
            }

            // These nodes come from the ValidateUser response; the id found here is used in the
            // alias query below.
            var userId = userValidationResponse.dom.SelectSingleNode("//Result/id").InnerText;
            var userType = userValidationResponse.dom.SelectSingleNode("//Result/user_type").InnerText;

            if (userType!= "admin")
            {
                throw new Exception(ResourceManager.ResourceManagerInstance.GetMessage("UserTypeIsNotAdminPossibleIssue", userType));
            }

            // Reads the user with its Alias relationships expanded one level, so the related
            // identity's id appears in the result.
            var rootUserWithAlias = CallAction("GetItem", $"<Item type='USER' id='{userId}' select='id' config_path='Alias' levels='1' />");
            if (rootUserWithAlias.isError())
            {
                throw new Exception(rootUserWithAlias.getErrorString());
            }

            string aliasRelatedId = rootUserWithAlias.node.SelectSingleNode("//Result/Item/Relationships/Item[@type='Alias']/related_id/Item/@id")?.Value;
            if (aliasRelatedId != "6B14D33C4A7D41C188CCF2BC15BD01A3")
            {
                throw new Exception(ResourceManager.ResourceManagerInstance.GetMessage("DidNotObtainExpectedRootSuperUserIdentityPossibleIssue", aliasRelatedId));
            }

            var superUserIdentityById = CallAction("GetItem", "<Item type='Identity'><name>Super User</name></Item>");
            if (superUserIdentityById.isError())
            {
                throw new Exception(superUserIdentityById.getErrorString());
            }

            if (superUserIdentityById.dom.SelectSingleNode("//Result/Item/@id").Value != "6B14D33C4A7D41C188CCF2BC15BD01A3")
            {
                throw new Exception(ResourceManager.ResourceManagerInstance.GetMessage("DidNotGetExpectedIdResultForIdentityPossibleIssue", "Super User"));
            }

            var adminIdentityById = CallAction("GetItem", "<Item type='Identity'><name>Innovator Admin</name></Item>");
            if (adminIdentityById.isError())
            {
                throw new Exception(adminIdentityById.getErrorString());
            }

            if (adminIdentityById.dom.SelectSingleNode("//Result/Item/@id").Value != "DBA5D86402BF43D5976854B8B48FCDD1")
            {
                throw new Exception(ResourceManager.ResourceManagerInstance.GetMessage("DidNotGetExpectedIdResultForIdentityPossibleIssue", "Innovator Admin"));
            }
        }

        /// <summary>
        /// Both the manifest path and the patches folder path must be non-empty. Otherwise an
        /// ArgumentException points the user at the config file.
        /// </summary>
        static private void ValidateInputParrameters(DBUpdateConfig config)
        {
            if (string.IsNullOrEmpty(config.DBUpdatedManifestFilePath))
            {
                throw new ArgumentException(ResourceManager.ResourceManagerInstance.GetMessage("DBUpdatedManifestFilePathNotSpecifiedCheckYourConfigFile"));
            }

            if (string.IsNullOrEmpty(config.DBPatchesFolderPath))
            {
                throw new ArgumentException(ResourceManager.ResourceManagerInstance.GetMessage("DBPathesFolderPathNotSpecifiedCheckYourConfigFile"));
            }
        }

        /// <summary>
        /// Returns the id of the "Applied Updates" DatabaseUpgrade item for the release, or null.
        /// If looking up the DatabaseUpgrade item type returns an error, it returns null and
        /// updates run without tracking. If the get for the item returns an error, a new item is
        /// added; otherwise the found item is unlocked when locked and then edited. Both paths set
        /// status "0", the current OS user and the current time. It also returns null when that add
        /// or edit fails.
        /// </summary>
        private string CreateOrGetDatabaseUpgradeItemId(StreamWriter logWriter, string toolName, string upgradeToRelease)
        {
            var statusMessage = _messagesFactory.GetStatusMessage();
            var warningMessage = _messagesFactory.GetWarningMessage();
            string databaseUpgradeId = null;

            // Checks first that the DatabaseUpgrade item type exists at all, selecting only its
            // id.
            Item findDBUpgradeTypeRequest = ItemHelper.Inn.newItem("ItemType", "get");
            findDBUpgradeTypeRequest.setAttribute("select", "id");
            findDBUpgradeTypeRequest.setProperty("name", "DatabaseUpgrade");

            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(findDBUpgradeTypeRequest.ToString(), logWriter)), statusMessage, logWriter);
            findDBUpgradeTypeRequest = findDBUpgradeTypeRequest.apply();

            if (findDBUpgradeTypeRequest.isError())
            {
                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(findDBUpgradeTypeRequest.ToString(), logWriter)), warningMessage, logWriter);
                return databaseUpgradeId;
            }

            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(findDBUpgradeTypeRequest.ToString(), logWriter)), statusMessage, logWriter);

            // Looks for an existing tracking item by name, target release and type, and also reads
            // its lock owner for the lock check below.
            Item addOrGetDBUpgrade = ItemHelper.Inn.newItem("DatabaseUpgrade", "get");
            addOrGetDBUpgrade.setAttribute("select", "id,locked_by_id");
            addOrGetDBUpgrade.setProperty("name", "Applied Updates");
            addOrGetDBUpgrade.setProperty("target_release", upgradeToRelease);
            addOrGetDBUpgrade.setProperty("type", "0"); // Type Applied Updates

            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), statusMessage, logWriter);
            addOrGetDBUpgrade = addOrGetDBUpgrade.apply();

            if (addOrGetDBUpgrade.isError())
            {
                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), warningMessage, logWriter);
                addOrGetDBUpgrade = ItemHelper.Inn.newItem("DatabaseUpgrade", "add");
                addOrGetDBUpgrade.setAttribute("select", "id");
                addOrGetDBUpgrade.setProperty("name", "Applied Updates");
                addOrGetDBUpgrade.setProperty("target_release", upgradeToRelease);
                addOrGetDBUpgrade.setProperty("type", "0"); // Type Applied Updates
                addOrGetDBUpgrade.setProperty("description", toolName);
                addOrGetDBUpgrade.setProperty("is_latest", "1"); 
                addOrGetDBUpgrade.setProperty("os_user", Environment.UserDomainName + "\\" + Environment.UserName);
                addOrGetDBUpgrade.setProperty("upgrade_status", "0"); // Success
                addOrGetDBUpgrade.setProperty("applied_on", "__now()");
            }
            else
            {
                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), statusMessage, logWriter);
                var databaseUpgradeExisted = addOrGetDBUpgrade.getID();

                var lockStatus = addOrGetDBUpgrade.getLockStatus();
                // Any non-zero lock status causes an unlock first, so the edit below can be
                // applied.
                if (lockStatus != 0)
                {
                    addOrGetDBUpgrade.unlockItem();
                }
                
                addOrGetDBUpgrade = ItemHelper.Inn.newItem("DatabaseUpgrade", "edit");
                addOrGetDBUpgrade.setAttribute("select", "id");
                addOrGetDBUpgrade.setAttribute("id", databaseUpgradeExisted);
                addOrGetDBUpgrade.setProperty("os_user", Environment.UserDomainName + "\\" + Environment.UserName);
                addOrGetDBUpgrade.setProperty("upgrade_status", "0");   // Success
                addOrGetDBUpgrade.setProperty("applied_on", "__now()"); // now
            }

            LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Request", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), statusMessage, logWriter);
            addOrGetDBUpgrade = addOrGetDBUpgrade.apply();

            if (addOrGetDBUpgrade.isError())
            {
                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), warningMessage, logWriter);
            }
            else
            {
                LogTrace(ResourceManager.ResourceManagerInstance.GetMessage("Response", XmlToPrettyXml(addOrGetDBUpgrade.ToString(), logWriter)), statusMessage, logWriter);
                databaseUpgradeId = addOrGetDBUpgrade.getID();
            }
            return databaseUpgradeId;
        }

        /// <summary>
        /// Sends a named server action with the given AML as the request and loads the response
        /// into a new Item. An empty response becomes an error item with an empty message, so
        /// callers' isError checks treat it as a failure. Malformed AML throws from LoadXml before
        /// the server is called.
        /// </summary>
        private Item CallAction(string actionName, string amlToApply)
        {
            XmlDocument actionXmlDom = new XmlDocument();
            actionXmlDom.LoadXml(amlToApply);

            XmlDocument actionResponseXmlDom = new XmlDocument();
            ItemHelper.Inn.getConnection().CallAction(actionName, actionXmlDom, actionResponseXmlDom);

            var actionResult = actionResponseXmlDom.OuterXml;
            // An empty OuterXml means the response document was never filled.
            if (string.IsNullOrEmpty(actionResult))
            {
                return ItemHelper.Inn.newError(string.Empty);
            }

            Item actionResultItem = ItemHelper.Inn.newItem();
            actionResultItem.loadAML(actionResult);
            return actionResultItem;
        }
        /// <summary>
        /// Writes one block of settings to the log: tool version, action, paths, server URL,
        /// database, user, server version and language pack. Export, import or database-update
        /// options are added only for the context object that is passed.
        /// </summary>
        private void LogInputParameters(TextWriter logWriter, SUExportContext export = null, SUImportContext import = null, DBUpdateConfig dBUpdateConfig = null)
        {
            var builder = new StringBuilder();

            var assembly = Assembly.GetExecutingAssembly();
            // Uses the informational version without the build part after '+', so "1.2.3+abc"
            // gives "1.2.3". Without the attribute, the assembly version is used.
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                     .Split(new[] { '+' })[0] ?? assembly.GetName().Version.ToString();

            builder.AppendLine("Tool version: {0}".FormatWithArgs(version));
            builder.AppendLine("Action: {0}".FormatWithArgs(_context.Action));
            builder.AppendLine("Manifest file: {0}".FormatWithArgs(_context.ManifestFile));
            builder.AppendLine("Log file: {0}".FormatWithArgs(_context.LogFilePath));
            builder.AppendLine("Working directory: {0}".FormatWithArgs(_context.WorkingDirectory));
            builder.AppendLine("URL: {0}".FormatWithArgs(_context.Url));
            builder.AppendLine("Database: {0}".FormatWithArgs(_context.DataBase));
            builder.AppendLine("User: {0}".FormatWithArgs(_context.UserName));
            builder.AppendLine("Innovator version: {0}".FormatWithArgs(ItemHelper.InnovatorVersion.InnovatorVersionFullString));
            builder.AppendLine("Language pack: {0}".FormatWithArgs(_context.LPPath));
            builder.AppendLine("Language pack name: {0}".FormatWithArgs(_context.LPPackage));

            if (export != null)
            {
                builder.AppendLine("Export referenced items: {0}".FormatWithArgs(export.bExportReferencedItems));
                builder.AppendLine("Export unknown packages action: {0}".FormatWithArgs(export.RefToUnknownPacks));
                builder.AppendLine("Export level: {0}".FormatWithArgs(export.sLevel));
                builder.AppendLine("Export using import structure: {0}".FormatWithArgs(export.UseImport));
            }

            if (import != null)
            {
                builder.AppendLine("Fast import mode: {0}".FormatWithArgs(import.bFast));
                builder.AppendLine("Merge import mode: {0}".FormatWithArgs(import.bMerge));
                builder.AppendLine("Import release: {0}".FormatWithArgs(import.Release));
            }

            if (dBUpdateConfig != null)
            {
                builder.AppendLine("DB updated nanifest file path: {0}".FormatWithArgs(dBUpdateConfig.DBUpdatedManifestFilePath));
                builder.AppendLine("DB pathes folder path: {0}".FormatWithArgs(dBUpdateConfig.DBPatchesFolderPath));
                builder.AppendLine("Tool name: {0}".FormatWithArgs(dBUpdateConfig.ToolName));
            }

            var parameters = builder.ToString();
            logWriter.WriteLine(parameters);
        }

        /// <summary>
        /// Re-indents XML for the log through XElement. If parsing fails, the exception is logged
        /// and the original text is returned, so a log entry never stops the update.
        /// </summary>
        private static string XmlToPrettyXml(string xml, StreamWriter logWriter)
        {
            try
            {
                return XElement.Parse(xml).ToString();
            }
            catch (Exception ex)
            {
                logWriter.WriteLine(ex.ToString());
            }
            return xml;
        }

        /// <summary>
        /// A null or empty list skips the check. Otherwise every selected code must be installed on
        /// the server; for example, "de" and "fr" selected with only "en" and "de" installed gives
        /// an error naming "fr". Missing codes are joined with commas into a CItemException.
        /// </summary>
        private void ThrowIfNoSelectedLanguagesInDatabase(string[] languages)
        {
            if (languages == null || languages.Length == 0)
            {
                return;
            }

            // Codes are compared with Except, which uses default string equality, so case matters
            // and repeated codes count once.
            var availableLanguages = ItemHelper.GetLanguagesFromInnovator().Select(l => l.Code);
            var absentLanguages = languages.Except(availableLanguages);

            if (absentLanguages.Any())
            {
                string errorFormat =
                    "Some of the selected languages are not installed for current Aras Innovator: {0}."
                    + Environment.NewLine + "Please, install missing languages or remove them from import package before proceeding.";
                throw new CItemException(CITEMEXCEPTION_ERR.AML_ERROR, string.Empty, errorFormat.FormatWithArgs(string.Join(",", absentLanguages)));
            }
        }

        /// <summary>
        /// Groups each PackageElement's element_id by its element_type across all package
        /// definitions; for example, two Methods and one Form give {Method: {id1, id2}, Form:
        /// {id3}}. The HashSet keeps a repeated id once. A null document throws
        /// ArgumentNullException.
        /// </summary>
        private static Dictionary<string, HashSet<string>> GetPackageElementIdsByElementTypeMap(XmlNode dom)
        {
            dom = dom ?? throw new ArgumentNullException(nameof(dom));
            var result = new Dictionary<string, HashSet<string>>();
            var packageElementNodes = dom.SelectNodes("//Item[@type='PackageElement']");
            foreach (var packageElementNode in packageElementNodes.OfType<XmlElement>())
            {
                var elementType = packageElementNode.SelectSingleNode("element_type")?.InnerText;
                // A type seen for the first time gets an empty set before its id is added.
                if (!result.ContainsKey(elementType))
                {
                    result.Add(elementType, new HashSet<string>());
                }

                var elementId = packageElementNode.SelectSingleNode("element_id")?.InnerText;
                result[elementType].Add(elementId);
            }

            return result;
        }
        /// <summary>
        /// Only the concrete IOWrapper has PathResolutionLogger, so other IIOWrapper
        /// implementations are left unchanged. Operations set it to their log writer and set it
        /// back to null in finally.
        /// </summary>
        void SetIoWrapperLogger(Action<string> logger)
        {
            if (iOWrapper is IOWrapper)
            {
                (iOWrapper as IOWrapper).PathResolutionLogger = logger;
            }
        }
    }
}
