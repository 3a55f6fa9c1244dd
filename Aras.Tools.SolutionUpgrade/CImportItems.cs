/*
 * Validates one AML document, prepares it for import and then applies it unless batch mode is on.
 * Import first checks that every Item has a type and that add or edit items carry an id or a where
 * clause. In merge mode it queries which added items already exist, unlocks the locked ones and
 * switches them to edit. For versionable roots, ProcessVersionableItem rewrites relationship rows
 * into adds or into where-based edits. A Property root marked for localized import may instead be
 * written by a SQL update and is then never sent as AML. Lookups swallow a CItemException with
 * fault code 0 and rethrow any other.
 */
using Aras.IOM;
using Aras.Tools.SolutionUpgrade.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace Aras.Tools.SolutionUpgrade
{
    internal class CImportItems
    {
        /// <summary>
        /// Every server call goes through this helper: type metadata, AML and SQL apply, unlocking
        /// and relationship existence checks.
        /// </summary>
        private readonly ICItemHelper _reqHelper;
        /// <summary>
        /// Computed once from the server version; it only gates the localized Property path in
        /// Import.
        /// </summary>
        private readonly bool _needToHandleNullPropertyValues;

        internal CImportItems(ICItemHelper requestHelper)
        {
            _needToHandleNullPropertyValues = requestHelper.InnovatorVersion.NeedToHandleNullPropertyValues();
            this._reqHelper = requestHelper;
        }

        /// <summary>
        /// The document is changed in place, so a caller using batch mode applies the rewritten AML
        /// itself. Only NullReference, Xml and XPath exceptions are wrapped with the id and type;
        /// other exceptions pass through unchanged.
        /// </summary>
        internal void Import(XmlDocument itemInXml, bool mergeMode, bool amlBatchMode)
        {
            XmlElement rootItemElem = itemInXml.DocumentElement;
            // These are declared outside the try so the catch blocks can name them; they are still
            // empty if the failure happens before they are read.
            string idstr = string.Empty;
            string typestr = string.Empty;

            try
            {
                // Verify that all items in file have @type set.
                XmlNodeList nodesWithoutType = itemInXml.SelectNodes("//Item[not(@type)]");
                if (nodesWithoutType.Count > 0)
                    throw new CItemException(-1, ResourceManager.ResourceManagerInstance.GetMessage("ItemsMustHaveTypeSet"), ResourceManager.ResourceManagerInstance.GetMessage("ErrorEmptyType"));

                typestr = rootItemElem.GetAttribute("type");
                bool isVersionable = this._reqHelper.IsVersionable(typestr);

                string root_id = rootItemElem.GetAttribute("id");
                // With no root id the where text is used instead, e.g. id absent and
                // where="[Part].item_number='A1'" gives that where text for error messages.
                idstr = string.IsNullOrEmpty(root_id) ? rootItemElem.GetAttribute("where") : root_id;
                // Verify that all items in file have @id or @where set.
                XmlNodeList nodesWithoutId;

                // For versionable roots, items whose source_id text equals the root id are exempt
                // from the id/where check, since ProcessVersionableItem later gives such
                // relationship rows an action and, for edits, a where clause.
                if (isVersionable)
                    nodesWithoutId = itemInXml.SelectNodes($"//Item[(@action='add' or @action='edit') and not(@id) and not(@where) and not(source_id/text()='{root_id}')]");
                else
                    nodesWithoutId = itemInXml.SelectNodes("//Item[(@action='add' or @action='edit') and not(@id) and not(@where)]");

                if (nodesWithoutId.Count > 0)
                    throw new CItemException(-1, ResourceManager.ResourceManagerInstance.GetMessage("ItemsMustHaveIdOrWhereSet"), ResourceManager.ResourceManagerInstance.GetMessage("ErrorEmptyIdOrWhere"));

                if (mergeMode)
                {
                    XmlNodeList addItems = itemInXml.SelectNodes(".//Item[@action='add']");

                    var itemsByType = new Dictionary<string, List<string>>(addItems.Count);
                    List<string> idList = null;
                    foreach (XmlElement elem in addItems)
                    {
                        string type = elem.GetAttribute("type");
                        // This runs before the id is read, so the lookup below uses whatever id
                        // that call leaves on the element.
                        if (this._reqHelper.IsVersionable(type))
                            this._reqHelper.SetItemIdToLastGeneration(elem);

                        string id = elem.GetAttribute("id");
                        // Add items without an id are never looked up and keep action add.
                        if (string.IsNullOrEmpty(id))
                            continue;

                        // Ids are grouped by type so that only one get request is sent per type.
                        if (!itemsByType.TryGetValue(type, out idList))
                        {
                            idList = new List<string>(10);
                            itemsByType.Add(type, idList);
                        }
                        idList.Add(id);
                    }

                    foreach (KeyValuePair<string, List<string>> pair in itemsByType)
                    {
                        string type = pair.Key;
                        idList = pair.Value;

                        XmlNode getItemResult = GetItem(type, idList);

                        // A null result means the lookup faulted with code 0, so every id of this
                        // type stays an add.
                        if (getItemResult == null)
                            continue; // Go to the next KeyValuePair immediately

                        // If some items already exist than we should unlock them at first and change the action for apply method to "edit"
                        foreach (string id in idList)
                        {
                            // Finds this id inside SOAP Envelope/Body/Result, with or without the
                            // SOAP namespace; an id absent from the result is new and stays add.
                            XmlNode item = getItemResult.SelectSingleNode($@"*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Result' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Item[@id='{id}']");

                            if (item == null)
                                continue; // Go to the next id immediately

                            XmlNode lockedById = item.SelectSingleNode("locked_by_id");
                            // Unlocks only when locked_by_id has text; GetItem selects that
                            // property for this check.
                            if (lockedById != null && !string.IsNullOrEmpty(lockedById.InnerText))
                                this._reqHelper.Unlock(id, type);

                            // Every add element with this id is switched, including duplicates. An
                            // element that RemoveSystemPropertyForPolyType detaches keeps action
                            // add but is no longer part of the document.
                            foreach (XmlElement addItemElem in addItems)
                            {
                                if (addItemElem.GetAttribute("id") == id &&
                                    !RemoveSystemPropertyForPolyType(addItemElem))
                                {
                                    addItemElem.SetAttribute("action", "edit");
                                }
                            }
                        }
                    }
                }

                // This runs after the merge handling and touches only the root's
                // Relationships/Item rows.
                if (isVersionable)
                    this.ProcessVersionableItem(rootItemElem);

                if (this._needToHandleNullPropertyValues
                    && string.Equals(typestr, "Property", StringComparison.Ordinal)
                    && string.Equals(rootItemElem.GetAttribute("context_action"), "lpimport", StringComparison.Ordinal))
                {
                    // Keep editing our property item
                    rootItemElem.RemoveAttribute("context_action");

                    // context_action was removed above, so it is not sent if this path falls
                    // through to applyAML. Only id and keyed_name are requested, each required to
                    // be non-null.
                    string[] requiredProperties = new[] { "id", "keyed_name" };
                    // A root addressed by id is looked up with a where clause on that id.
                    Item newProperty = this.GetPropertyItemWithRequiredProps(string.IsNullOrEmpty(root_id) ? idstr : $"[Property].id='{root_id}'", requiredProperties);
                    var keyedName = newProperty.getProperty("keyed_name");
                    // Now we support only "source_id" & "related_id" properties exportings
                    if (string.Equals("source_id", keyedName, StringComparison.Ordinal) || string.Equals("related_id", keyedName, StringComparison.Ordinal))
                    {
                        // The children of the document's first node are passed, and elements
                        // without xml:lang are skipped there. The return skips applyAML, so on
                        // this path the AML itself is never sent.
                        this.SetLocalizedValueViaApplySqlRequest(itemInXml.FirstChild.ChildNodes, newProperty.getID());
                        return;
                    }
                }

                // In batch mode nothing is sent here.
                if (!amlBatchMode)
                    this._reqHelper.applyAML(itemInXml.OuterXml);
            }
            catch (NullReferenceException ex)
            {
                // All three catch blocks build the same message: the stack trace as detail, plus
                // the original message, the id or where, and the type.
                throw new CItemException(-1, ex.StackTrace, ResourceManager.ResourceManagerInstance.GetMessage("MessageCannotMergeItemIdType", ex.Message, idstr, typestr), ex);
            }
            catch (XmlException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ResourceManager.ResourceManagerInstance.GetMessage("MessageCannotMergeItemIdType", ex.Message, idstr, typestr), ex);
            }
            catch (XPathException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ResourceManager.ResourceManagerInstance.GetMessage("MessageCannotMergeItemIdType", ex.Message, idstr, typestr), ex);
            }
        }

        /// <summary>
        /// Builds one UPDATE that sets, for each element with xml:lang, the column named by the
        /// element's local name plus that language's suffix. For example, &lt;label
        /// xml:lang="de"&gt;Teil&lt;/label&gt; with suffix "_de" gives [label_de] = N'Teil'.
        /// Closing brackets in names and single quotes in values are doubled. A lang code missing
        /// from the language table throws KeyNotFoundException, and nothing is sent when no element
        /// has xml:lang.
        /// </summary>
        private void SetLocalizedValueViaApplySqlRequest(XmlNodeList localizableElements, string targetPropertyId)
        {
            var updateColumns = new List<string>();
            var languagesWithSuffixes = this.GetLanguagesWithSuffixes();

            foreach (XmlElement elem in localizableElements)
            {
                var lang = elem.GetAttribute("xml:lang");
                if (string.IsNullOrEmpty(lang))
                {
                    continue;
                }

                string propName = elem.LocalName;
                string value = elem.InnerText;

                updateColumns.Add($"[{(propName + languagesWithSuffixes[lang]).Replace("]", "]]")}] = N'{value.Replace("'", "''")}'");
            }
            if (updateColumns.Any())
            {
                var query = new StringBuilder($@"
				UPDATE innovator.PROPERTY
				SET {string.Join(",", updateColumns)}
				WHERE id='{targetPropertyId?.Replace("'", "''")}'");

                this._reqHelper.applySQL(query.ToString());
            }
        }

        /// <summary>
        /// The select lists each required property with [is_not_null()], e.g. {"id","keyed_name"}
        /// gives "id[is_not_null()], keyed_name[is_not_null()]". If the error result's exception
        /// has fault code 0, the error item is returned as it is; any other fault is rethrown.
        /// </summary>
        private Item GetPropertyItemWithRequiredProps(string whereClause, string[] requiredProperties)
        {
            var item = this._reqHelper.Inn.newItem("Property", "get");
            item.setAttribute("select", string.Join(", ", requiredProperties.Select(propName => $"{propName}[is_not_null()]")));
            item.setAttribute("where", whereClause);

            try
            {
                item = item.apply();
                if (item.isError())
                    throw new CItemException(item);
            }
            catch (CItemException cEx)
            {
                if (cEx.faultcode != 0)
                    throw;
            }

            return item;
        }

        /// <summary>
        /// Maps each Language code to its suffix across all returned languages; a repeated code
        /// makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> GetLanguagesWithSuffixes()
        {
            var item = this._reqHelper.Inn.newItem("Language", "get");
            item.setAttribute("select", "code, suffix");

            try
            {
                item = item.apply();
                if (item.isError())
                    throw new CItemException(item);
            }
            catch (CItemException cEx)
            {
                if (cEx.faultcode != 0)
                    throw;
            }

            var langsWithSuffixes = new Dictionary<string, string>();
            for (int i = 0; i < item.getItemCount(); i++)
            {
                var langAndSufItem = item.getItemByIndex(i);
                langsWithSuffixes.Add(langAndSufItem.getProperty("code"), langAndSufItem.getProperty("suffix"));
            }

            return langsWithSuffixes;
        }

        /// <summary>
        /// Only Relationships/Item rows that have a source_id are changed. mp_MacCondition rows are
        /// matched by source_id and ref_id, other rows by source_id and related_id. A match makes
        /// the row an edit addressed by a where clause; no match makes it an add. A mp_MacCondition
        /// row without ref_id throws NullReferenceException, which Import wraps.
        /// </summary>
        internal void ProcessVersionableItem(XmlElement xmlItemNode)
        {
            // Manual processing for Condition, there are garbage id exported for it
            foreach (XmlElement elem in xmlItemNode.SelectNodes("Relationships/Item"))
            {
                XmlNode sourceIdNode = elem.SelectSingleNode("source_id");
                if (sourceIdNode != null)
                {
                    XmlNode relatedIdNode = elem.SelectSingleNode("related_id");

                    string relationType = elem.GetAttribute("type");

                    string sourceId = sourceIdNode.InnerText;
                    string relatedId;
                    if (relationType == "mp_MacCondition")
                    {
                        string refId = elem.SelectSingleNode("ref_id").InnerText;

                        string getMacConditionWhere =
                            $"<Item type='{relationType}' action='get' select='id'><source_id>{sourceId}</source_id><ref_id>{refId}</ref_id></Item>";

                        XmlDocument result = null;

                        try
                        {
                            result = this._reqHelper.applyAML(getMacConditionWhere);
                        }
                        catch (CItemException cEx)
                        {
                            if (cEx.faultcode != 0)
                                throw;
                        }
                        // Only a fault swallowed with code 0 leaves result null, which counts as
                        // "does not exist"; any returned document makes the row an edit.
                        if (result == null)
                        {
                            elem.SetAttribute("action", "add");
                        }
                        else
                        {
                            elem.SetAttribute("where", $"source_id='{sourceId}' and ref_id='{refId}'");
                            elem.SetAttribute("action", "edit");
                        }
                    }
                    else if (relatedIdNode != null)
                    {
                        // related_id holds either a plain id or a nested Item; for a nested one,
                        // that Item's id attribute is used.
                        XmlNode childItemNode = relatedIdNode.SelectSingleNode("./Item");
                        if (childItemNode == null)
                        {
                            relatedId = relatedIdNode.InnerText;
                        }
                        else
                        {
                            relatedId = elem.SelectSingleNode("related_id/Item/@id")?.Value;
                            // A nested get item without an id leaves this row untouched.
                            if (string.IsNullOrEmpty(relatedId) && childItemNode.Attributes["action"]?.Value == "get")
                                continue;
                        }

                        // The exported id is dropped, so the row is addressed only by the where
                        // clause or added as new.
                        elem.RemoveAttribute("id");

                        if (!this._reqHelper.ExistRelItemInCurVer(relationType, sourceId, relatedId))
                        {
                            elem.SetAttribute("action", "add");
                        }
                        else
                        {
                            elem.SetAttribute("where", $"source_id='{sourceId}' and related_id='{relatedId}'");
                            elem.SetAttribute("action", "edit");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets xml result containing all items identified by id from list.
        /// </summary>
        /// <param name="type">Type of items.</param>
        /// <param name="idlist">Item identifiers.</param>
        /// <returns>Xml result containing envelope with items.</returns>
        private XmlDocument GetItem(string type, List<string> idlist)
        {
            XmlDocument xml = null;

            string itemAml = "<Item type='" + type + "' action='get' idlist='" + string.Join(",", idlist.ToArray()) + "' select='id, locked_by_id' />";

            try
            {
                xml = this._reqHelper.applyAML(itemAml);
            }
            catch (CItemException cEx)
            {
                if (cEx.faultcode != 0)
                    throw;
            }

            return xml;
        }

        /// <summary>
        /// Removes unnecessary node 'name' from xml, as the system 
        /// takes it from polyitem's 'itemtype' element.
        /// </summary>
        /// <param name="property"></param>
        /// <returns>True, if 'name' node was deleted. Otherwise - false.</returns>
        private static bool RemoveSystemPropertyForPolyType(XmlNode property)
        {
            var propertyName = property.SelectSingleNode("name")?.InnerText;
            var sourceItemName = property.SelectSingleNode("source_id/@keyed_name")?.InnerText;

            var systemPropertiesForPolytype = new string[0];
            
            // Any source keyed name other than "Change Controlled Relationship" returns false at
            // once.
            if (sourceItemName == "Change Controlled Relationship")
                systemPropertiesForPolytype = new string[] { "related_id", "sort_order", "source_id" };
            else
                return false;

            // Only names related_id, sort_order and source_id are detached from the parent, so
            // they are left out of the applied AML.
            if (systemPropertiesForPolytype.Contains(propertyName))
            {
                property.ParentNode.RemoveChild(property);
                return true;
            }
            return false;
        }
    }

    
}
