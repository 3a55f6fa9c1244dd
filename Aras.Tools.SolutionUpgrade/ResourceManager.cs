/*
 * Keeps a fixed table of English message templates for the tool's log and error output, and hands
 * them out through one shared instance. Callers read ResourceManagerInstance and call GetMessage
 * with a key. When they also pass arguments, those arguments fill the template's numbered
 * placeholders. Lookup is an exact dictionary match on the key. Formatting uses the invariant
 * culture, so the text does not depend on the machine's regional settings. After construction the
 * only state that changes is the lazily created shared instance. The message table itself is never
 * modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Stands behind IResourceManager so callers can depend on the interface. The class is usable
    /// through its static instance or by constructing it directly. Each instance builds its own
    /// copy of the message table when it is created.
    /// </summary>
    internal class ResourceManager : IResourceManager
    {
        /// <summary>
        /// Starts as null and is assigned by the ResourceManagerInstance getter on its first read.
        /// After that assignment it stays set for the life of the process, because nothing in the
        /// class clears it.
        /// </summary>
        private static IResourceManager resourceManagerInstance;
        /// <summary>
        /// The null-coalescing assignment creates a ResourceManager only when the backing field is
        /// still null. It then stores it and returns that same object, so later reads reuse it. The
        /// getter has no locking, so its once-only behaviour holds for a single caller at a time.
        /// </summary>
        public static IResourceManager ResourceManagerInstance => resourceManagerInstance ?? (resourceManagerInstance = new ResourceManager());

        /// <summary>
        /// Keys are compared with the dictionary's default string comparer, which is ordinal and
        /// case-sensitive. A caller must therefore pass the key exactly as written here, including
        /// any leading space that a key contains. The collection initializer calls Add for each
        /// pair, so every key must be unique: a repeated key would throw ArgumentException as soon
        /// as an instance is constructed. Values are composite-format templates whose {0}, {1}…
        /// slots are filled by the two-argument GetMessage. A literal brace added to a template
        /// would need doubling ({{ or }}) for that formatting to succeed. Some values carry their
        /// own \r\n, \n or \t, and some begin with spaces, so the log layout comes from the text
        /// itself.
        /// </summary>
        private readonly Dictionary<string, string> resourceMessages = new Dictionary<string, string>(){
            {"UnableToGetPropertyForField", "Unable to get property {0} for field {1}"},
            {"ItemsMustHaveTypeSet", "Items must have 'type' set"},
            {"ErrorEmptyType", "Error - empty 'type'"},
            {"ItemsMustHaveIdOrWhereSet", "Items must have 'id' or 'where' set"},
            {"ErrorEmptyIdOrWhere", "Error - empty 'id' or 'where'"},
            {"MessageCannotMergeItemIdType", "{0} Can't merge item {1} {2}"},
            {"UnableToGetFileFromCompiledResource", " Unable to get '{0}' from compiled resource."},
            {"UnableToGetFileFromCompiledResourceNotCompiledOrExist", " Unable to get '{0}' from compiled resource. Probably it's not compiled as resource or exist at all."},
            {"FailedToGetConfigIdForItemTypeId", "Failed to get config_id for item (type={0}; id={1})"},
            {"VersionMajorMinorRevision", "Version: {0}"},
            {"FailedToGetUniquePropertiesForTheItemTypeError", "Failed to get unique properties for the ItemType '{0}. Error: {1}'"},
            {"ItemNodeDoesnotHaveTypeAttribute", "Item node doesn't have type attribute"},
            {"ErrorWhenTryingToBuildUniqueKeyForTypeRequiredPropertyDoesnotHaveAName", "Error when trying to build unique key for type {0}: required Property doesn't have a name"},
            {"PropertyThatIsPartOfTheUniqueKeyForTypeIsNotPartOfTheResponse", "Property {0} that is part of the unique key for type {1} is not part of the response"},
            {"UnableToFindACurrentVersionOfTheItemIDType", "Unable to find a current version of the item (ID='{0}'; Type='{1}')"},
            {"CannotDetermineWhetherItemVersionableOrNot", "Can't determine whether item versionable or not"},
            {"FailedLoginToInnovatorOriginalError", "Failed login to Innovator; original error: {0}"},
            {"YouAreTryingToUseUtilityWithIncompatibleInnovatorVersion", "You are trying to use utility with incompatible Innovator major version: Innovator version {0}, min. supported major {1}, max. supported major {2}."},
            {"UnableToGetLabelOfTypeItemType", " Unable to get label of {0} ItemType."},
            {"CanInitGroupInPackageDefinition", " Can init group in PackageDefinition."},
            {"StartOfReferenceChecking", "********** Start of reference checking ************"},
            {"EndOfReferenceChecking", "************* End of reference checking ************"},
            {"CheckingItemWithGetAction", "checking item with get action:{0}"},
            {"ArrowRightWasObtainedFromServer", "-> was obtained from server"},
            {"ArrowRightWasObtainedFromCache", "-> was obtained from cache"},
            {"ThisItemTypeItemHasItemsWithReferencesOnNonExistingItems", "This {0} Item has items with references on non-existing items!"},
            {"WasObtainedFromCache", "  was obtained from cache"},
            {"WasObtainedFromServer", "  was obtained from server"},
            {"UnableToGetDefinitionOfTypeName", "Unable to get definition of {0}: {1}"},
            {"TypeAttributeIsMissing", "type attribute is missing"},
            {"RelationshipsTagCanContainOnlyItemTagsButFoundName", "Relationships tag can contain only Item tags, but found {0}"},
            {"RecurseCheck", "RecurseCheck"},
            {"BadRelationTypeForType", "Bad Relation type {0} for {1}"},
            {"BadPropertyNameNodeNameForType", "Bad property name {0} for type {1}"},
            {"CheckingDataSourceReferenceToTheItemType", "checking <data_source> reference to the ItemType"},
            {"CheckingDataSourceReferenceToListSequence", "checking <data_source> reference to list/sequence"},
            {"CheckingForRelatedItems", "checking for related items"},
            {"CheckingRelationshipTypeSourceIdRelatedId", "checking RelationshipType's source_id,related_id"},
            {"BadRelNodeNameKeyedNameForNameNode", "Bad {0} {1} for {2}"},
            {"CheckingGridsTypes", "checking Grids types"},
            {"BadGridKeyedNameForNameNode", "Bad Grid {0} for {1}"},
            {"RecurseCheckHasFailed", " Recurse check has failed."},
            {"NotAbleToGetDBListForThisServer", "Not able to get DB list for this server"},
            {" CannotAddInstanceOfDatabaseUpgradeItemType", "Can't add instance of databaseUpgrade ItemType."},
            {"ItemWithActionAddMustHaveIdAndTypeSet", "Item with action \"add\" must have 'id' and 'type' set"},
            {"ErrorEmptyIdOrType", "Error - empty 'id' or 'type'"},
            {"ItemTypeIsNotVersionable", "Item type is not versionable"},
            {"ErrorItemTypeIsNotVersionable", "Error - item type is not versionable"},
            {"UnableToToCheckWhetheItemIsLocked", "Unable to to check whether item is locked."},
            {" UnableToGetDepencyLevelForRelationshipType", "Unable to get dependency level for RelationshipType."},
            {"ErrorOfApplyingExportXsl", " Error of  applying export.xsl."},
            {"UnableToGetPackagesMeta", "Unable to get packages meta.\r\n{0}"},
            {"UnableToGetNamesOfPackages", "Unable to get names of packages."},
            {"ItemHasNoType", "Item has no type"},
            {"TheFollowingItemHasNoType", "The following item has no type - {0}"},
            {"ItemHasNoID", "Item has no ID"},
            {"TheFollowingItemHaNoIdAndCannotBeDeleted", "The following item has no id and can't be deleted - {0}"},
            {"TypeOfRelationshipIsNotDefined", "Type of relationship is not defined"},
            {"TypeOfRelationshipIsNotDefinedInTheAMLPortion", "Type of relationship is not defined in the AML portion: {0}"},
            {"AllItemsOfTypeType", "all items of type [{0}]"},
            {"UnableToFindIDOfTheRelatedItem", "Unable to find ID of the related item"},
            {"FailedToProcessPropertiesOfTypeItemForItemType", "Failed to process properties of type 'Item' for ItemType '{0}'"},
            {"WARNINGTheFollowingPortionOfTheAMLContainsUnresolvedReferenceThatWillBeTriedToResolveAtTheEndOfThePackageImport","WARNING: The following portion of the AML \n{0}\ncontains unresolved reference that will be tried to resolve at the end of the package import"},
            {"DELAYEDRESOLUTIONAapplyingAML","DELAYED RESOLUTION: applying AML {0}"},
            {"DELAYEDRESOLUTIONAapplyingAMLInplace","DELAYED RESOLUTION in place for Item '{0}' with id '{1}' applying AML: {2}"},
            {"DELAYEDRESOLUTIONInplace","DELAYED RESOLUTION in place: Item '{0}' with id '{1}' is presented in current aml-batch"},
            {"WrongFormatOfTheAMLThatContainsTag","Wrong format of the AML that contains tag {0}"},
            {"NodeForPackageNameDoesnotExistInTheManifestFile","Node for package '{0}' doesn't exist in the manifest file"},
            {"EnableToDeteminePathToPackageName", " Enable to detemine path to {0}."},
            {"UnableToGetSolutionsFilesByPathInMfFileSolutionPath", " Unable to get solutions files by path in .mf file {0}"},
            {"WARNINGFileDoesnotHaveAnyItemsByNextXpathAMLItemFileIsSkipped","WARNING: File '{0}' doesn't have any items by next xpath : 'AML/Item'. File is skipped."},
            {"UnableToLoadFileName", " Unable to load {0}"},
            {"UnableToApplyBuildXsl", " Unable to apply build.xsl."},
            {"ErrorOfBuildXsl", " Error of build.xsl."},
            {"ImportWithMergeOptionPackageName","       ****Import with merge option {0}****"},
            {"ImportWithMergeOption","       ****Import with merge option****"},
            {"ImportPackageName","       ****Import   {0}****"},
            {"BuildingSolution","Building  solution"},
            {"AddingPackageDefinintionForPackageName","Adding PackageDefinition for {0}"},
            {"WARNINGImportingPackageNamePackageWarn","WARNING (importing '{0}' package): {1}"},
            {"ImportWasCanceledByUser","Import was canceled by user"},
            {"ProcessingActionKeyIdType","Processing ({0}) {1}"},
            {"FileFullNameFullName","File full name '{0}'"},
            {"ImportingKeyedNameTypeNumberOfCount","Importing {0}  type {1}   {2}  of  {3}"},
            {"PostActions","Post actions"},
            {"ItemSuccessfullySkippedKeyIdType","Item successfully skipped {0}"},
            {"DeleteSQLItemsOfThePackagePackageNameFromTheDatabase","##### Delete SQL Items of the package '{0}' from the database #####"},
            {"DoneDeletingSQLItemsOfThePackagePackageNameFromTheDatabase","##### Done deleting SQL Items of the package '{0}' from the database #####"},
            {"ErrorMessageMessage","\t\t****ErrorMessage****\r\n{0}"},
            {"WarningTryToResolve","          ****Warning! Import of an item failed. Trying to resolve the error... ****\r\n       {0}"},
            {"ItemSuccessfullyAppliedActionKeyIdType","Item successfully applied({0}) {1}"},
            {"AddingItemIntoPackageDefinitionWthIdAndType","Adding item into PackageDefinition with id = {0} and type = {1}"},
            {"GettingConfigIdOfVersionableItemIdType","Getting config_id  of versionable item  id  {0} type {1}"},
            {"ItemSuccessfullyAddedInPackdefinitionIdType","Item successfully added in packdefinition  id  {0} type {1}"},
            {"ItemAlreadyExistInPackdefinitionIdType","Item already exist in packdefinition  id  {0} type {1}"},
            {"DelayedResolutionOfUnresolvedReferences","Delayed resolution of unresolved references ..."},
            {"Completed","completed"},
            {"StartOfImportingPackages","Start of importing packages"},
            {"StartOfExecutionDateTime","start of execution : {0}"},
            {"UpdatingPackageNamePackageToInprogressReleaseStatus","Updating '{0}' package to 'inprogress' release status"},
            {"UpdatingPackageNamePackageToSuccessReleaseStatus","Updating '{0}' package to success release status"},
            {"UpdatingPackageNamePackageToFailedReleaseStatus","Updating '{0}' package to failed release status"},
            {"ImportPackagePackageNameFailedWithMessageUpdatingPackageNameToFailedReleaseStatus","Import package '{0}' failed with message:\n\n{1}\nUpdating {2} to failed release status"},
            {"ImportFailedWithMessage","Import failed with message:\n\n{0}\nUpdating packages to failed release status."},
            {"EndOfExecutionDateTime","end of execution : {0}"},
            {"ErrorMessageMessageEnd","\r\n\t\t****ErrorMessage****\r\n{0}\r\n\t\t********************"},
            {"ExportSolutionName","         ****Export {0}****"},
            {"ExportWasCanceledByUser","Export was canceled by user"},
            {"ItemIndexOfCountTypeNameKeyedName","Item {0} of {1}: {2} - {3}"},
            {"ItemIdKeyedNameTypeSuccessfullyExported","Item id :{0}  keyed_name : {1}   type : {2} successfully exported"},
            {"ErrorOfExportingItemIdKeyedNameType","Error of exporting Item id :{0}  keyed_name : {1}    type : {2}"},
            {"ErrorMessageStringDetailCode","      ******Error message******\r\nfaultstring: {0}\r\nfaultdetail: {1}\r\nfaultcode:   {2}\r\n     **********************"},
            {"ErrorMessageStringDetailCodeAML","      ******Error message******\r\nfaultstring: {0}\r\nfaultdetail: {1}\r\nfaultcode:   {2}\r\nfaultAML:\r\n{3}\r\n     **********************"},
            {"faultAMLMessage","faultAML:\r\n{0}"},
            {"ErrorMessageStringDetailCodeAbortCurrentExportOfSolutionName","          ****ErrorMessage****\r\nfaultstring: {0}\r\nfaultdetail :{1}\r\nfaultcode: {2}\r\n          *******************\r\n\r\n  Abort current export of {3} ?"},
            {"WarningAttemptFailedRetrying","Warning: attempt {0} of {1} was not successful: faultcode: {2}, faultdetail: {3}. Next attempt in {4} sec."},
            {"ThereAreReferencesToUnknownPackagesThatWereRemovedDuringTheExportOfThePackageSolutionNameSeeLogFileForMoreDetailsSearchForWordsRemovedRefError","There are references to unknown packages that were removed during the export of the package '{0}'.\nSee log file for more details (search for words '{1}')"},
            {"From","From:\t{0}"},
            {"To","To:\t{0}"},
            {"Reason","Reason:\t{0}"},
            {"ExportingReferencedItemsFromPackageName","Exporting referenced items from '{0}'"},
            {"TheDatabaseContainsNoPackageDefinitionsPleaseSelectAnotherDatabaseAndTryAgain","The database contains no package definitions. Please select another database and try again"},
            {"ExportingPackagePackageName","Exporting package {0}"},
            {"EmptyDependencyPackageMessage","Name of 'dependson' package can't be 'null' or empty"},
            {"ThereIsACircularDependencyOnPackagePackageName","There is a circular dependency on package '{0}'"},
            {"OneOfImportedPackagesDependsOnThePackagePackageNameThatNeitherImportedInThisSessionNorExistsInTheDatabase","One of imported packages depends on the package '{0}' that neither imported in this session nor exists in the database"},
            {"ThePackageAlreadyContainsThePackageElementWithNameAndIdButOfDifferentTypeDBTypeGroupIdBeingImportedTypeGroupId","The package '{0}' already contains the PackageElement with name='{1}' and id='{2}' but of different type: DB - type='{3}', group_id='{4}';   being imported - type='{5}', group_id='{6}'"},
            {"ReferencedElementDoesnotHaveElementNameSet","Referenced element doesn't have '{0}' set"},
            {"FailedToFindReferencedElementsForPackagePackageName"," Failed to find referenced elements for package '{0}'"},
            {"ErrorMessageFailedToFindReferencedElementsForPackageName","{0}; Failed to find referenced elements for package '{1}'"},
            {"FailsToInitSolutionToPackageDefinitionPackageName"," Fails to init solution to PackageDefinition: {0}"},
            {"ItemOfTypeWithIdIsNotAddedAsAReferencedElementForPackageBecauseTheItemWasNotFoundInTheTargetDatabase","Item of type '{0}' with id '{1}' is not added as a referenced element for package '{2}' because the item was not found in the target database"},
            {"RemovedReferenceTypeReason","The item contains a reference to an item of type that belongs to an unknown package (i.e. neither a core package nor a package that the package depends on)"},
            {"RemovedReferenceRelationshipReason","The item contains a reference to an relationship item that belongs to an unknown package (i.e. neither a core package nor a package that the package depends on)"},
            {"RemovedReferenceItemReason","The item contains a reference to an item that belongs to an unknown package (i.e. neither a core package nor a package that the package depends on)"},
            {"ServerErrorRequestResponse","Server error\r\n\r\nRequest (formatted):\r\n{0}\r\n\r\nResponse (formatted):\r\n{1}"},
            {"FileNotFound","File not found : {0}."},
            {"StartOfImportingDBPackages", "Start of importing DB packages."},
            {"StartDateTime", "Start time: {0}"},
            {"LoginNameIsNotRootCheckYourConfigFile", "Login name is not root. It is '{0}'. Check your config file."},
            {"DBUpdatedManifestFilePathNotSpecifiedCheckYourConfigFile", "DB updated manifest file path was not specified. Check your config file."},
            {"DBPathesFolderPathNotSpecifiedCheckYourConfigFile", "DB patches folder path was not specified. Check your config file."},
            {"UserTypeIsNotAdminPossibleIssue", "User type is not admin. It is {0} Possible IR-005481 customer support issue"},
            {"DidNotObtainExpectedRootSuperUserIdentityPossibleIssue", "Did not obtain expected root super user identity. Got {0} instead. Possible IR-005481 customer support issue"},
            {"DidNotGetExpectedIdResultForIdentityPossibleIssue", "Did not get expected id result for {0} identity. Possible IR-005481 customer support issue"},
            {"LoadedForUpgradeToRelease", "Loaded [{0}] for upgrade to release [{1}]."},
            {"ThereAreUpdates", "There are {0} updates."},
            {"StartOfImportingDBPatch", "Start of importing '{0}' DB patch."},
            {"ErrorOfImportDBPatch", "Error of import DB patch\r\n{0}"},
            {"EndDateTime", "End time: {0}"},
            {"CouldNotGetAppliedUpdateId", "Could not get applied update id."},
            {"ErrorOfImportDatabaseUpgradePatch", "Error of import 'DatabaseUpgradePatch' item\r\n{0}"},
            {"DBPatchImportedSuccessfully", "DB patch imported successfully."},
            {"DBPatchImportFailed", "DB patch import failed."},
            {"EndOfImportingDBPackages", "End of importing DB packages."},
            {"ErrorOfImportDatabaseUpgrade", "Error of import 'DatabaseUpgrade' item\r\n{0}"},
            {"Request", "Request (formatted):\r\n{0}"},
            {"Response", "Response (formatted):\r\n{0}"},
            {"TryToBatchAML", "Try to execute AMLs in AML batch mode..."},
            {"TryToBatchAMLSuccess", "AML successfully applied in AML batch mode:\r\n   AML batch time: {0}\r\n   Resolve dependencies time: {1}"},
            {"TryToBatchAMLFailed", "Error of import in AML batch mode:\r\n {0}"},
            {"TryToExecuteAMLOneByOne", "Try to execute AML one by one..."},
            {"AMLBatchCheckDependenciesWarning", "Error of check dependencies in AML batch mode:\r\n {0}"},
            {"TryToResolveAMLBatchCheckDependencies", "Trying to resolve AML dependencies in AML batch mode..."}
        };

        /// <summary>
        /// Returns the raw template for the key without any placeholder substitution. For example,
        /// "FileNotFound" comes back as "File not found : {0}." with the {0} left in place. The
        /// result is whatever TryGetValue writes to the out variable: the template when the key
        /// exists, otherwise null. A null key makes the dictionary lookup throw
        /// ArgumentNullException.
        /// </summary>
        public string GetMessage(string key)
        {
            // This initial empty string never reaches the caller. An out argument is always
            // assigned by the called method, so TryGetValue overwrites it on both a hit and a
            // miss.
            string value = string.Empty;
            // The bool result is ignored. On a miss the out value is set to the type's default,
            // which for string is null, and that null is what the method returns.
            resourceMessages.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Looks up the template and fills its placeholders in argument order, so args[0] replaces
        /// {0}, args[1] replaces {1}, and so on. Example: key "ImportingKeyedNameTypeNumberOfCount"
        /// with "Part A", "Part", "3", "10" gives "Importing Part A  type Part   3  of  10". Extra
        /// arguments beyond the highest placeholder are ignored. Fewer arguments than the template
        /// references makes string.Format throw FormatException. A null args array passed
        /// explicitly makes it throw ArgumentNullException. A template with no placeholders comes
        /// back unchanged. The string[] is accepted by the object[] parameter of string.Format
        /// through array covariance.
        /// </summary>
        public string GetMessage(string key,params string[] args)
        {
            // As in the single-argument overload, TryGetValue replaces this empty string on every
            // path. A miss therefore leaves value null.
            string value = string.Empty;
            // Formatting runs only when the key was found, so an unknown key skips string.Format
            // entirely and returns null rather than throwing. The invariant culture is passed as
            // the format provider, so culture-sensitive formatting does not follow the current
            // thread culture.
            if (resourceMessages.TryGetValue(key, out value))
                value = string.Format(CultureInfo.InvariantCulture, value, args);
            // The method returns either the formatted text or null. A caller that concatenates or
            // logs the result should expect null for keys that are not in the table.
            return value;
        }
    }
}
