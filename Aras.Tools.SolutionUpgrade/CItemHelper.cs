/*
 * Wraps one session with an Aras Innovator server and the requests that exporting and importing
 * packages make through it. login must run first: it opens the connection and sets Inn and
 * InnovatorVersion, which every later request relies on. AML requests go through applyAML, which
 * turns an error reply into a CItemException and runs under the retry policy. TryGet turns a fault
 * with code 0 into null, and most lookups read that null as "not found". ItemType replies and
 * package facts are cached in lock-guarded dictionaries so that repeated export calls reuse them.
 * Export members rewrite an item's XML in place, and import members check its references and hand
 * the ones that fail to delayed resolution.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Aras.IOM;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Holds the connection to the server and the requests that the export and import of packages
    /// make through it.
    /// </summary>
    public class CItemHelper : ICItemHelper
    {
        /// <summary>
        /// Put before a file name in GetStreamOfEmbResFile to form the manifest resource name, e.g.
        /// "x.xsl" becomes "Aras.Tools.SolutionUpgrade.x.xsl".
        /// </summary>
        private const string ResourcePrefix = "Aras.Tools.SolutionUpgrade.";

        /// <summary>
        /// The four credentials are kept so that each call to login can build a new connection from
        /// them.
        /// </summary>
        private readonly string strUrl;
        private readonly string strPassword;
        private readonly string strDataBase;
        private readonly string strUserName;
        /// <summary>
        /// Wraps the request run inside applyAML; applySQL does not go through it.
        /// </summary>
        private readonly ExportRetryPolicy retryPolicy;
        /// <summary>
        /// Stays null until login, so logout needs a prior login.
        /// </summary>
        private HttpConnectorExtension connection;

        // ItemType replies by name, and the package that an element id belongs to ("" for none).
        private readonly Dictionary<string, XmlDocument> itemTypes = new Dictionary<string, XmlDocument>();
        /// <summary>
        /// Filled by GetPackageOfElement; "" is stored as well, so an element outside every package
        /// is not asked about again.
        /// </summary>
        private readonly Dictionary<string, string> packagesOfElements = new Dictionary<string, string>();
        /// <summary>
        /// Package name mapped to the names of the packages it depends on, each filled once by
        /// GetDependencies.
        /// </summary>
        private readonly Dictionary<string, ICollection<string>> dependencies = new Dictionary<string, ICollection<string>>();
        /// <summary>
        /// Package name mapped to element_type, then to the set of element_ids of that type, filled
        /// by GetPackageElements.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, HashSet<string>>> packageElements = new Dictionary<string, Dictionary<string, HashSet<string>>>();
        // Request templates by item type, shared by all exported items.
        private readonly ConcurrentDictionary<string, Lazy<Item>> requests = new ConcurrentDictionary<string, Lazy<Item>>();

        /// <summary>
        /// reportRetry receives the warning of each retried read-only request; it may be null.
        /// </summary>
        public CItemHelper(string url, string password, string database, string userName, Action<string> reportRetry)
        {
            // The constructor only stores its arguments; nothing talks to the server until login.
            strUrl = url;
            strPassword = password;
            strDataBase = database;
            strUserName = userName;
            retryPolicy = new ExportRetryPolicy(3, reportRetry);
        }

        /// <summary>
        /// SetFolder writes this same property.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// Null until a login succeeds.
        /// </summary>
        public Innovator Inn { get; private set; }

        public ArasVersion InnovatorVersion { get; private set; }

        /// <summary>
        /// Looks up the localized text for key and fills args into it.
        /// </summary>
        private static string Message(string key, params string[] args)
        {
            return ResourceManager.ResourceManagerInstance.GetMessage(key, args);
        }

        #region Connection
        public void login()
        {
            // Each login builds a new connection and replaces any earlier one.
            connection = new HttpConnectorExtension(strUrl, strDataBase, strUserName, strPassword);
            Item result = connection.Login();
            if (result.isError())
            {
                // On a failed login Inn and InnovatorVersion keep their old values, and the fault
                // has code -1, so TryGet does not swallow it.
                throw new CItemException(-1, result.getErrorString(), Message("FailedLoginToInnovatorOriginalError", result.getErrorDetail()));
            }
            // Inn must be set before the version is read, because GetVariable goes through
            // applyAML, which uses Inn; e.g. "11" and "12" give ArasVersion(11, 12), and a value
            // that is not an integer makes int.Parse throw.
            Inn = new Innovator(connection);
            InnovatorVersion = new ArasVersion(int.Parse(GetVariable("VersionMajor")), int.Parse(GetVariable("VersionServicePack")));
        }

        public void logout()
        {
            connection.Logout();
        }

        private string GetVariable(string name)
        {
            // This uses applyAML rather than TryGet, so a variable that is not found surfaces as a
            // CItemException.
            XmlDocument doc = applyAML("<Item type='Variable' action='get' select='value'><name>" + name + "</name></Item>");
            return doc.SelectSingleNode(Item.XPathResultItem + "/value").InnerText;
        }

        public static string getAssemblyInfo()
        {
            // GetEntryAssembly is null when managed code is hosted from unmanaged code, so the
            // executing assembly is used instead.
            AssemblyName name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
            return name.Name + " " + Message("VersionMajorMinorRevision", name.Version.ToString());
        }
        #endregion

        #region Requests
        /// <summary>
        /// Returns the server's reply; a fault is thrown as a CItemException carrying the AML. A
        /// read-only request is retried on a retryable fault.
        /// </summary>
        public XmlDocument applyAML(string aml)
        {
            // The AML goes to the policy as well as into the lambda; the policy uses it to decide
            // whether the request may be retried.
            return retryPolicy.Execute(() =>
            {
                Item result = Inn.applyAML(aml);
                if (result.isError())
                {
                    // faultAMLError keeps the request text, so the error report shows what was
                    // sent.
                    throw new CItemException(result) { faultAMLError = aml };
                }
                // The whole reply document is returned, and callers read results with
                // Item.XPathResultItem.
                return result.dom;
            }, aml);
        }

        public Item applySQL(string sql)
        {
            // Unlike applyAML, this has no retry and returns the Item rather than its dom.
            Item result = Inn.applySQL(sql);
            if (result.isError())
            {
                throw new CItemException(result);
            }
            return result;
        }

        /// <summary>
        /// The reply of a get, or null when nothing was found.
        /// </summary>
        private XmlDocument TryGet(string aml)
        {
            try
            {
                return applyAML(aml);
            }
            catch (CItemException ex)
            {
                // Only code 0 is read as "nothing found"; every other code, including the -1 used
                // by this class, is rethrown.
                if (ex.faultcode != 0)
                {
                    throw;
                }
                return null;
            }
        }

        private static string ResultProperty(XmlDocument doc, string name)
        {
            // A null document or a missing node gives null, so a TryGet result can be passed in
            // directly; an empty element gives "".
            XmlNode node = doc == null ? null : doc.SelectSingleNode(Item.XPathResultItem + "/" + name);
            return node == null ? null : node.InnerText;
        }

        public XmlAttribute createAttr(string name, string value, XmlDocument doc)
        {
            // The attribute is created by doc but not attached; the caller must add it to an
            // element.
            XmlAttribute attr = doc.CreateAttribute(name);
            attr.Value = value;
            return attr;
        }

        public bool ItemExistById(string id, string type)
        {
            // select='id' keeps the reply small; any fault other than code 0 escapes.
            return TryGet("<Item type='" + type + "' id='" + id + "' action='get' select='id'/>") != null;
        }

        /// <summary>
        /// An item with an id is looked up by id, one with only a where clause by that clause.
        /// </summary>
        public bool doesItemAlreadyExist(XmlNode itemNode, StreamWriter logWriter)
        {
            // The cast throws if the node is not an element.
            XmlElement item = (XmlElement)itemNode;
            string aml = "<Item type='" + item.GetAttribute("type") + "' action='get' select='id'";
            if (item.HasAttribute("id"))
            {
                aml += " id='" + item.GetAttribute("id") + "'/>";
            }
            else if (item.HasAttribute("where"))
            {
                // The where clause is escaped because it sits inside double quotes, and its
                // quotes, < and & would otherwise break the AML.
                aml += " where=\"" + SecurityElementEscape(item.GetAttribute("where")) + "\"/>";
            }
            else
            {
                // With neither id nor where there is nothing to look up, so the server is not
                // asked.
                return false;
            }
            if (logWriter != null)
            {
                logWriter.WriteLine(Message("CheckingItemWithGetAction", aml));
            }
            return TryGet(aml) != null;
        }

        public XmlDocument GetItemType(string itemTypeName)
        {
            XmlDocument doc;
            // The lock covers only the dictionary; the server request runs outside it, so two
            // threads asking for the same uncached type may both query, and the later reply
            // replaces the earlier one.
            lock (itemTypes)
            {
                if (itemTypes.TryGetValue(itemTypeName, out doc))
                {
                    return doc;
                }
            }
            doc = TryGet("<Item type='ItemType' action='get' select='name,label,is_versionable,is_relationship,use_src_access'><name>" + itemTypeName
                + "</name><Relationships><Item type='Allowed Permission' action='get' select='related_id'/></Relationships></Item>");
            // An ItemType that was not found is not cached, so each later call asks the server
            // again.
            if (doc != null)
            {
                lock (itemTypes)
                {
                    itemTypes[itemTypeName] = doc;
                }
            }
            return doc;
        }

        public bool IsVersionable(string itemTypeName)
        {
            XmlDocument doc = GetItemType(itemTypeName);
            if (doc == null)
            {
                // A missing ItemType throws instead of returning false, so an unknown type cannot
                // pass as not versionable.
                throw new CItemException(-1, "", Message("CannotDetermineWhetherItemVersionableOrNot") + " " + itemTypeName);
            }
            // Only "1" counts; "0", an empty value or an absent property give false.
            return ResultProperty(doc, "is_versionable") == "1";
        }

        public string GetLabelOfItemType(string itemTypeName)
        {
            XmlDocument doc = GetItemType(itemTypeName);
            if (doc == null)
            {
                throw new CItemException(-1, "", Message("UnableToGetLabelOfTypeItemType", itemTypeName));
            }
            string label = ResultProperty(doc, "label");
            // An ItemType with no label is shown by its name.
            return string.IsNullOrEmpty(label) ? itemTypeName : label;
        }

        /// <summary>
        /// The config_id of the item, or null when there is no item with that id.
        /// </summary>
        private string FindConfigId(string id, string type)
        {
            return ResultProperty(TryGet("<Item type='" + type + "' id='" + id + "' action='get' select='config_id'/>"), "config_id");
        }

        public string GetConfigId(string id, string type)
        {
            string configId = FindConfigId(id, type);
            // Null and "" both throw, with code -1, so TryGet-style handling does not hide the
            // failure.
            if (string.IsNullOrEmpty(configId))
            {
                throw new CItemException(-1, "", Message("FailedToGetConfigIdForItemTypeId", type, id));
            }
            return configId;
        }

        /// <summary>
        /// id may be the config_id or the id of any generation.
        /// </summary>
        public string GetCurrentIdOfVersion(string id, string type)
        {
            // When no item has this id, id itself is taken as the config_id; e.g. for the id of
            // generation 2 its config_id is found, and then the generation with is_current 1 of
            // that config_id.
            string configId = FindConfigId(id, type) ?? id;
            string currentId = ResultProperty(TryGet("<Item type='" + type + "' action='get' select='id'><config_id>" + configId + "</config_id><is_current>1</is_current></Item>"), "id");
            if (currentId == null)
            {
                // Code 0 marks "no current version", which SetItemIdToLastGeneration deliberately
                // ignores.
                throw new CItemException(0, "", Message("UnableToFindACurrentVersionOfTheItemIDType", id, type));
            }
            return currentId;
        }

        public void SetItemIdToLastGeneration(XmlElement item)
        {
            try
            {
                // When no current version exists, the id attribute is left as it was; other faults
                // still propagate.
                item.SetAttribute("id", GetCurrentIdOfVersion(item.GetAttribute("id"), item.GetAttribute("type")));
            }
            catch (CItemException ex)
            {
                if (ex.faultcode != 0)
                {
                    throw;
                }
            }
        }

        public bool ExistRelItemInCurVer(string relationshipType, string sourceId, string relatedId)
        {
            // True when at least one relationship of that type joins the two ids.
            return TryGet("<Item type='" + relationshipType + "' action='get' select='id' where=\"source_id='" + sourceId + "' and related_id='" + relatedId + "'\"/>") != null;
        }

        public void Unlock(string id, string itemTypeName)
        {
            applyAML("<Item type='" + itemTypeName + "' id='" + id + "' action='unlock'/>");
        }

        /// <summary>
        /// 0 for an ItemType that is not a relationship, else one more than its source's level.
        /// </summary>
        public int getDepencyLevel(string itemTypeId, int level)
        {
            // Worked case: for relationship ItemType A whose source is B, where B is not a
            // relationship, getDepencyLevel(A, 0) calls getDepencyLevel(B, 1), which finds no
            // RelationshipType and returns 1.
            try
            {
                string sourceId = ResultProperty(TryGet("<Item type='RelationshipType' action='get' select='source_id'><relationship_id>" + itemTypeId + "</relationship_id></Item>"), "source_id");
                return sourceId == null ? level : getDepencyLevel(sourceId, level + 1);
            }
            catch (CItemException ex)
            {
                // Each recursion level has its own catch, so a fault deep in the chain gets this
                // text appended once per level before it leaves.
                ex.faultdetail += Message(" UnableToGetDepencyLevelForRelationshipType");
                throw;
            }
        }

        public void LogonAllowedTo(string value)
        {
            // doGetItem='0' stops the server from sending the edited Variable back.
            applyAML("<Item type='Variable' action='edit' doGetItem='0' where=\"name='Logon Allowed To'\"><value>" + value + "</value></Item>");
        }
        #endregion

        #region Packages
        /// <summary>
        /// Every PackageDefinition with its groups and elements, or null when there is none.
        /// </summary>
        public XmlDocument getSolutions()
        {
            return TryGet("<Item type='PackageDefinition' action='get' select='name'><Relationships><Item type='PackageGroup' action='get' select='name'>"
                + "<Relationships><Item type='PackageElement' action='get' select='element_id,element_type,name'/></Relationships></Item></Relationships></Item>");
        }

        /// <summary>
        /// Name of the package that holds the element, or "" when no package does.
        /// </summary>
        private string GetPackageOfElement(string elementId)
        {
            string package;
            lock (packagesOfElements)
            {
                if (packagesOfElements.TryGetValue(elementId, out package))
                {
                    return package;
                }
            }
            // The lookup walks element to PackageGroup to PackageDefinition; a null at any step
            // gives "", and if several PackageElements match, the first in the reply is used.
            string groupId = ResultProperty(TryGet("<Item type='PackageElement' action='get' select='source_id'><element_id>" + elementId + "</element_id></Item>"), "source_id");
            string definitionId = groupId == null ? null : ResultProperty(TryGet("<Item type='PackageGroup' id='" + groupId + "' action='get' select='source_id'/>"), "source_id");
            package = definitionId == null ? "" : ResultProperty(TryGet("<Item type='PackageDefinition' id='" + definitionId + "' action='get' select='name'/>"), "name") ?? "";
            lock (packagesOfElements)
            {
                packagesOfElements[elementId] = package;
            }
            return package;
        }

        private ICollection<string> GetDependencies(string packageName)
        {
            // Unlike GetItemType, the lock is held during the server request, so other threads
            // wait for it; an empty list is cached too.
            lock (dependencies)
            {
                ICollection<string> names;
                if (!dependencies.TryGetValue(packageName, out names))
                {
                    names = new List<string>();
                    // The name of each PackageDependsOn is taken as the name of a package this one
                    // depends on, as IsKnownPackage uses it.
                    XmlDocument doc = TryGet("<Item type='PackageDependsOn' action='get' select='name'><source_id><Item type='PackageDefinition' action='get'><name>"
                        + packageName + "</name></Item></source_id></Item>");
                    if (doc != null)
                    {
                        foreach (XmlNode name in doc.SelectNodes(Item.XPathResultItem + "/name"))
                        {
                            names.Add(name.InnerText);
                        }
                    }
                    dependencies[packageName] = names;
                }
                return names;
            }
        }

        private Dictionary<string, HashSet<string>> GetPackageElements(string packageName)
        {
            // The lock is held through the request, as in GetDependencies.
            lock (packageElements)
            {
                Dictionary<string, HashSet<string>> byType;
                if (!packageElements.TryGetValue(packageName, out byType))
                {
                    byType = new Dictionary<string, HashSet<string>>();
                    XmlDocument doc = TryGet("<Item type='PackageElement' action='get' select='element_id,element_type'><source_id><Item type='PackageGroup' action='get'>"
                        + "<source_id><Item type='PackageDefinition' action='get'><name>" + packageName + "</name></Item></source_id></Item></source_id></Item>");
                    if (doc != null)
                    {
                        // E.g. elements (ItemType, a), (ItemType, b) and (Method, c) give
                        // {"ItemType": {a, b}, "Method": {c}}; a repeated id is kept once by the
                        // HashSet.
                        foreach (XmlNode element in doc.SelectNodes(Item.XPathResultItem))
                        {
                            string type = element.SelectSingleNode("element_type").InnerText;
                            if (!byType.ContainsKey(type))
                            {
                                byType[type] = new HashSet<string>();
                            }
                            byType[type].Add(element.SelectSingleNode("element_id").InnerText);
                        }
                    }
                    packageElements[packageName] = byType;
                }
                return byType;
            }
        }

        /// <summary>
        /// A package may refer to its own items, core items, items of the packages it depends on,
        /// and items in no package.
        /// </summary>
        private bool IsKnownPackage(string referredPackage, string packageName)
        {
            // "" marks an element in no package; the cheap checks come first because
            // GetDependencies may query the server.
            return referredPackage.Length == 0 || referredPackage == packageName || ExportImportBase.IsCorePackage(referredPackage)
                || GetDependencies(packageName).Contains(referredPackage);
        }

        /// <summary>
        /// Returns the id of the package's release record after writing its status (0 in progress,
        /// 1 success, 2 failed), or "" when the database keeps no release records.
        /// </summary>
        public string WriteReleaseData(string packageName, int status, string release, string description)
        {
            // A database without the DatabaseUpgrade ItemType keeps no release records; the answer
            // is cached by GetItemType.
            if (GetItemType("DatabaseUpgrade") == null)
            {
                return "";
            }
            string properties = "<upgrade_status>" + status + "</upgrade_status><description>" + SecurityElementEscape(description) + "</description>";
            // The record is keyed by package name and target release, so repeated runs update one
            // record per pair instead of adding more.
            string id = ResultProperty(TryGet("<Item type='DatabaseUpgrade' action='get' select='id'><name>" + packageName + "</name><target_release>"
                + SecurityElementEscape(release) + "</target_release></Item>"), "id");
            if (id != null)
            {
                applyAML("<Item type='DatabaseUpgrade' id='" + id + "' action='edit' doGetItem='0'>" + properties + "</Item>");
                return id;
            }
            XmlDocument added = applyAML("<Item type='DatabaseUpgrade' action='add' doGetItem='0'><name>" + packageName + "</name><target_release>"
                + SecurityElementEscape(release) + "</target_release>" + properties + "</Item>");
            // doGetItem='0' still leaves the new item's id attribute in the reply, which is where
            // the id is read from.
            return added.SelectSingleNode(Item.XPathResultItem + "/@id").Value;
        }

        private static string SecurityElementEscape(string text)
        {
            // SecurityElement.Escape replaces <, >, ", ' and & with entities.
            return System.Security.SecurityElement.Escape(text);
        }
        #endregion

        #region Export
        public void SetFolder(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// Writes one item of the package into the export folder.
        /// </summary>
        public void PackageItem(ExportItem item, string packageName, string level, Hashtable removedRefs)
        {
            // A new CExportItems is built for each item, but the requests cache is shared, so the
            // request for a type is built once for all items; the package's elements come from the
            // packageElements cache.
            new CExportItems(this).Export(item, packageName, level, removedRefs, ImportExport.Export, new string[0], requests, GetPackageElements(packageName));
        }

        /// <summary>
        /// Related items are separate items: a relationship refers to them by id.
        /// </summary>
        public void processIndependentRelatedItems(XmlDocument itemDocument)
        {
            // Only a related_id that holds a nested Item matches; one that already holds an id is
            // left alone.
            foreach (XmlElement relatedId in itemDocument.SelectNodes("//Relationships/Item/related_id[Item]"))
            {
                ReplaceItemByReference(relatedId);
            }
        }

        /// <summary>
        /// A property of type Item refers to its item by id; relationship_id keeps the inlined
        /// relationship ItemType of a RelationshipType.
        /// </summary>
        public void ProcessPropertiesOfTypeItem(XmlElement item)
        {
            try
            {
                // Only direct children of item that hold a nested Item are changed.
                foreach (XmlElement property in item.SelectNodes("*[Item and local-name() != 'relationship_id' and local-name() != 'Relationships']"))
                {
                    ReplaceItemByReference(property);
                }
            }
            catch (XmlException ex)
            {
                // The XmlException is wrapped with code -1, so TryGet-style handlers do not
                // swallow it.
                throw new CItemException(-1, ex.StackTrace, Message("FailedToProcessPropertiesOfTypeItemForItemType", item.GetAttribute("type")), ex);
            }
        }

        private static void ReplaceItemByReference(XmlElement property)
        {
            // E.g. <owned_by_id><Item type='Identity'
            // id='X'><keyed_name>K</keyed_name></Item></owned_by_id> becomes <owned_by_id
            // type='Identity' keyed_name='K'>X</owned_by_id>.
            XmlElement referred = (XmlElement)property.SelectSingleNode("Item");
            XmlNode keyedName = referred.SelectSingleNode("keyed_name");
            property.SetAttribute("type", referred.GetAttribute("type"));
            if (keyedName != null)
            {
                property.SetAttribute("keyed_name", keyedName.InnerText);
            }
            // Setting InnerText removes every child, the nested Item included, which is why the
            // type and keyed_name are read first.
            property.InnerText = referred.GetAttribute("id");
        }

        /// <summary>
        /// A poly list shares the id of its polymorphic ItemType and is made anew by the server on
        /// each database, so a reference to it is replaced by a get of the list by name.
        /// </summary>
        public void ReplaceReferencesToPolyLists(XmlDocument itemDocument)
        {
            // The query matches any non-Item element typed List that holds only text, which is a
            // reference to a List by id.
            foreach (XmlElement reference in itemDocument.SelectNodes("//*[@type='List' and not(*) and local-name() != 'Item']"))
            {
                string name = ResultProperty(TryGet("<Item type='ItemType' id='" + reference.InnerText + "' action='get' select='name'/>"), "name");
                // Only when an ItemType has that id is the reference a poly list; an ordinary List
                // keeps its id.
                if (name != null)
                {
                    reference.InnerXml = "<Item type='List' action='get'><name>" + SecurityElementEscape(name) + "</name></Item>";
                }
            }
        }

        /// <summary>
        /// Removes the relationships whose type, and the properties whose item, belong to a package
        /// that is neither core nor the package nor one it depends on; each goes into removedRefs.
        /// </summary>
        public void RemoveReferencesToAnotherPackages(ExportItem item, XmlDocument itemDocument, string packageName, Hashtable removedRefs)
        {
            // E.g. "ItemType 'Part' (id)"; keys are from plus to, so the same removal found twice
            // is stored once.
            string from = item.typeName + " '" + item.keyedName + "' (" + item.idName + ")";
            foreach (XmlElement relationship in itemDocument.SelectNodes("//Relationships/Item"))
            {
                XmlDocument itemType = GetItemType(relationship.GetAttribute("type"));
                // When the ItemType is not found, its id is null and the relationship is kept.
                string typeId = ResultProperty(itemType, "id");
                if (typeId != null && !IsKnownPackage(GetPackageOfElement(typeId), packageName))
                {
                    string to = "ItemType '" + relationship.GetAttribute("type") + "' (" + typeId + ")";
                    removedRefs[from + to] = new RemovedReference(from, to, RemovedRefReason.RRR_Type);
                    relationship.ParentNode.RemoveChild(relationship);
                }
            }
            // This query runs after the removals above, so references inside a removed
            // relationship are not visited; it matches references by id, including those written
            // by ReplaceItemByReference.
            foreach (XmlElement reference in itemDocument.SelectNodes("//*[@type and not(*) and local-name() != 'Item']"))
            {
                string id = reference.InnerText.Trim();
                // An element with empty text has no id to look up and is kept.
                if (id.Length > 0 && !IsKnownPackage(GetPackageOfElement(id), packageName))
                {
                    string to = reference.GetAttribute("type") + " '" + reference.GetAttribute("keyed_name") + "' (" + id + ")";
                    removedRefs[from + to] = new RemovedReference(from, to, RemovedRefReason.RRR_Item);
                    reference.ParentNode.RemoveChild(reference);
                }
            }
        }

        public void RemoveNamespaceNodes(XmlDocument itemDocument)
        {
            foreach (XmlElement element in itemDocument.SelectNodes("//*"))
            {
                // The loop runs backwards so that RemoveAt does not shift the attributes not yet
                // visited.
                for (int i = element.Attributes.Count - 1; i >= 0; i--)
                {
                    XmlAttribute attr = element.Attributes[i];
                    // Both the default declaration (xmlns) and prefixed ones (xmlns:x) are
                    // removed.
                    if (attr.Name == "xmlns" || attr.Prefix == "xmlns")
                    {
                        element.Attributes.RemoveAt(i);
                    }
                }
            }
        }

        public void RemoveEmptyRelationships(XmlDocument itemDocument)
        {
            // not(*) tests for child elements only, so a Relationships holding only text or
            // whitespace counts as empty, as happens once every relationship in it has been
            // removed.
            foreach (XmlNode relationships in itemDocument.SelectNodes("//Relationships[not(*)]"))
            {
                relationships.ParentNode.RemoveChild(relationships);
            }
        }
        #endregion

        #region Import
        /// <summary>
        /// Deletes the package's SQL items from the database so that they are added anew.
        /// </summary>
        public void deleteSQLItems(XmlNodeList nodes)
        {
            foreach (XmlElement node in nodes)
            {
                // The type is compared lowercased and trimmed, so "SQL" and " sql " both match; an
                // SQL item without an id, or not yet in the database, is skipped.
                if (node.GetAttribute("type").ToLower().Trim() == "sql" && node.HasAttribute("id") && ItemExistById(node.GetAttribute("id"), "SQL"))
                {
                    applyAML("<Item type='SQL' id='" + node.GetAttribute("id") + "' action='delete'/>");
                }
            }
        }

        /// <summary>
        /// With needChecking, every reference of the item to an item that is not in the database is
        /// handed to the delayed resolution and taken out of the item.
        /// </summary>
        public void DoChecking(DelayedResolutionManager delayedResolution, XmlDocument itemDoc, StreamWriter logWriter, bool needChecking)
        {
            if (!needChecking)
            {
                // With checking off, nothing is logged or handed on; with it on, logWriter must
                // not be null.
                return;
            }
            logWriter.WriteLine(Message("StartOfReferenceChecking"));
            ArrayList unresolved = new ArrayList();
            foreach (XmlElement dataSource in itemDoc.SelectNodes("//Item[@type='Property']/data_source"))
            {
                XmlNode dataTypeNode = dataSource.ParentNode.SelectSingleNode("data_type");
                string dataType = dataTypeNode == null ? "" : dataTypeNode.InnerText;
                // data_type item refers to an ItemType; any data_type containing "list" refers to
                // a List, and sequence refers to a Sequence.
                if (dataType == "item")
                {
                    logWriter.WriteLine(Message("CheckingDataSourceReferenceToTheItemType"));
                    if (!ReferenceExists(dataSource, "ItemType", logWriter))
                    {
                        unresolved.Add(new UnresolvedReference(dataSource, 10000));
                    }
                }
                else if (dataType.Contains("list") || dataType == "sequence")
                {
                    logWriter.WriteLine(Message("CheckingDataSourceReferenceToListSequence"));
                    if (!ReferenceExists(dataSource, dataType == "sequence" ? "Sequence" : "List", logWriter))
                    {
                        unresolved.Add(new UnresolvedReference(dataSource, 10004));
                    }
                }
            }
            logWriter.WriteLine(Message("CheckingForRelatedItems"));
            // The type comes from the related_id's type attribute, as written on export; without
            // one, ReferenceExists counts the reference as existing.
            foreach (XmlElement relatedId in itemDoc.SelectNodes("//Relationships/Item/related_id"))
            {
                if (!ReferenceExists(relatedId, relatedId.GetAttribute("type"), logWriter))
                {
                    unresolved.Add(new UnresolvedReference(relatedId, 10001));
                }
            }
            // The list is handed over even when it is empty.
            delayedResolution.processForDelayedResolution(unresolved, logWriter);
            logWriter.WriteLine(Message("EndOfReferenceChecking"));
        }

        /// <summary>
        /// A nested get must find its item; a nested add, edit or merge brings its own. A plain id
        /// must name an item of the type.
        /// </summary>
        private bool ReferenceExists(XmlElement reference, string type, StreamWriter logWriter)
        {
            XmlElement nested = (XmlElement)reference.SelectSingleNode("Item");
            string aml;
            if (nested != null)
            {
                if (nested.GetAttribute("action") != "get")
                {
                    // A nested add, edit or merge is counted as existing without asking the
                    // server.
                    return true;
                }
                // A nested get is sent as it stands, with its own criteria.
                aml = nested.OuterXml;
            }
            else
            {
                string id = reference.InnerText.Trim();
                if (id.Length == 0 || string.IsNullOrEmpty(type))
                {
                    // An empty reference, or one whose type is unknown, cannot be checked and is
                    // counted as existing.
                    return true;
                }
                aml = "<Item type='" + type + "' id='" + id + "' action='get' select='id'/>";
            }
            logWriter.WriteLine(Message("CheckingItemWithGetAction", aml));
            // A fault with code 0 gives false; any other fault propagates out of DoChecking.
            bool exists = TryGet(aml) != null;
            logWriter.WriteLine(Message("ArrowRightWasObtainedFromServer"));
            return exists;
        }

        public void doImport(XmlDocument itemDoc, bool merge)
        {
            // A new CImportItems is made for each call, with merge passed on.
            new CImportItems(this).Import(itemDoc, merge, false);
        }
        #endregion

        #region Resources
        public static Stream GetStreamOfEmbResFile(string fileName)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + fileName);
            if (stream == null)
            {
                // A missing resource throws with code -1 instead of returning null.
                throw new CItemException(-1, "", Message("UnableToGetFileFromCompiledResourceNotCompiledOrExist", fileName));
            }
            return stream;
        }

        public static XmlDocument CreateNewXmlDocument()
        {
            // With XmlResolver null, loading does not fetch external DTDs or entities.
            return new XmlDocument { XmlResolver = null };
        }

        /// <summary>
        /// Replaces the document's content by its transformation with the embedded stylesheet.
        /// </summary>
        public static void ApplyXsl(XmlDocument doc, string xslFileName)
        {
            // The stylesheet is loaded from the embedded resource again on every call.
            XslCompiledTransform xsl = new XslCompiledTransform();
            using (XmlReader reader = XmlReader.Create(GetStreamOfEmbResFile(xslFileName)))
            {
                xsl.Load(reader);
            }
            StringBuilder result = new StringBuilder();
            // The transform writes with the stylesheet's own output settings into a string, which
            // then replaces the document; output that is not well-formed XML makes LoadXml throw.
            using (XmlWriter writer = XmlWriter.Create(result, xsl.OutputSettings))
            {
                xsl.Transform(doc, writer);
            }
            doc.LoadXml(result.ToString());
        }
        #endregion
    }
}
