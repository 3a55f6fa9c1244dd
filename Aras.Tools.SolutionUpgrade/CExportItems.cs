/*
 * Exports one item of a package to an XML file in a subfolder named after its type, under the
 * helper's folder. Export builds or reuses a per-type AML get request, which is cached in the
 * caller's concurrent dictionary. It sets the exported item's id on that request, runs it through
 * the helper, and then reshapes the returned SOAP document in a fixed sequence: pruning
 * relationships, embedding referenced items, normalizing embedded condition XML, applying the
 * export stylesheet, pruning permissions and language data, and ordering translations. The request
 * builders choose their select lists from the export action and the language list, using
 * GetMultilangualPropertyNamesForItemType for the localized property names. The ICItemHelper given
 * to the constructor supplies the server connection, version checks and several of the document
 * clean-up steps.
 */
using Aras.IOM;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Aras.Tools.SolutionUpgrade
{
    // This class does all the work to export a single item
    public class CExportItems
    {
        /// <summary>
        /// Finds the Result element of a SOAP response by matching Envelope, Body and Result by
        /// local name, whether they are in the SOAP envelope namespace or in no namespace; result
        /// items are read as its Item children.
        /// </summary>
        private const string SoapResultXPath = "*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Result' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]";

        /// <summary>
        /// File-system access for creating the type folder and saving the document; always the
        /// concrete IOWrapper built in the constructor.
        /// </summary>
        private readonly IIOWrapper iOWrapper;
        /// <summary>
        /// Supplies the server connection, version information, versionable checks and the document
        /// post-processing steps that Export calls.
        /// </summary>
        private readonly ICItemHelper _reqHelper;

        /// <summary>
        /// The helper is stored without a null check, and every export dereferences it.
        /// </summary>
        public CExportItems(ICItemHelper reqHelper)
        {
            _reqHelper = reqHelper;
            iOWrapper = new IOWrapper();
        }

        /// <summary>
        /// Writes the item to &lt;typeName&gt;/&lt;name&gt;.xml below _reqHelper.Folder.
        /// requestDictionary caches request templates keyed only by type name, so the level, action
        /// and languages of the first caller for a type fix the template that later calls for that
        /// type reuse. packageElementIdsByElementType maps relationship type names to the ids
        /// exported as files of their own. When excludedRefs is null, references to other packages
        /// are kept.
        /// </summary>
        public void Export(ExportItem item, string packageName, string level, Hashtable excludedRefs, ImportExport action,
            string[] languages, ConcurrentDictionary<string, Lazy<Item>> requestDictionary, Dictionary<string, HashSet<string>> packageElementIdsByElementType)
        {
            // Only these three arguments are checked here; packageName, level, excludedRefs and
            // languages are passed on as given.
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            if (requestDictionary == null)
            {
                throw new ArgumentNullException("requestDictionary");
            }
            if (packageElementIdsByElementType == null)
            {
                throw new ArgumentNullException("packageElementIdsByElementType");
            }

            try
            {
                // The file name falls back to the id when the keyed name is null, empty or
                // contains a character that Path rejects in file names. For example, keyed name
                // "A/B" gives "<id>.xml", while "Part 1" gives "Part 1.xml".
                bool hasForbiddenChars = false;
                if (!string.IsNullOrEmpty(item.keyedName))
                {
                    char[] invalidChars = Path.GetInvalidFileNameChars();
                    if (item.keyedName.IndexOfAny(invalidChars) != -1)
                    {
                        hasForbiddenChars = true;
                    }
                }
                else
                {
                    hasForbiddenChars = true;
                }

                string fileName = (hasForbiddenChars
                                      ? item.idName
                                      : item.keyedName) + ".xml";
                string typeFolder = Path.Combine(_reqHelper.Folder, item.typeName);
                string pathToSave = Path.Combine(typeFolder, fileName);
                // GetOrAdd may run its factory more than once under contention, but only the Lazy
                // it stores is evaluated, and Lazy's default mode runs the builder once. Each
                // type's request is therefore built at most once per dictionary. The template is
                // taken as serialized XML so that each export loads its own copy, and setting the
                // id below does not alter the cached request.
                string docString =
                    requestDictionary.GetOrAdd(item.typeName, itName =>
                    {
                        return new Lazy<Item>(() =>
                        {
                            Item result;
                            switch (itName)
                            {
                                // With level 0 the request is a bare get without nested
                                // relationship requests, and related_expand is set to 0 on it.
                                case "Item Report":
                                    {
                                        result = GetRelationshipsRequestByLevel(itName, 0, 0, action, languages);
                                        result.setAttribute("related_expand", "0");
                                        break;
                                    }
                                // Fixed depths per type: 1 adds gets for the item's direct
                                // relationships, 2 adds the relationships of those relationships,
                                // and 3 goes one level further, as built by
                                // GetRelationshipsRequestByLevel.
                                case "UserMessage":
                                case "Method":
                                case "Identity":
                                case "RelationshipType":
                                case "Action":
                                case "Permission":
                                case "List":
                                case "Workflow Promotion":
                                case "Sequence":
                                    {
                                        result = GetRelationshipsRequestByLevel(itName, 1, 0, action, languages);
                                        break;
                                    }
                                case "User":
                                case "Grid":
                                case "Preference":
                                    {
                                        result = GetRelationshipsRequestByLevel(itName, 2, 0, action, languages);
                                        break;
                                    }
                                case "Form":
                                case "Life Cycle Map":
                                case "Workflow Map":
                                    {
                                        result = GetRelationshipsRequestByLevel(itName, 3, 0, action, languages);
                                        break;
                                    }
                                case "rb_TreeGridViewDefinition":
                                case "dac_DomainDefinition":
                                case "ac_PolicyAccessItemAttribute":
                                case "dr_RelationshipFamily":
                                case "qry_QueryDefinition":
                                case "xClassificationTree":
                                    {
                                        result = GetRelationshipsRequestByLevel(itName, 2, 0, action, languages);
                                        break;
                                    }
                                // ItemType, cmf_ContentType and cmf_TabularView requests start
                                // from an embedded request body rather than a level-derived
                                // structure. GetRelationshipRequestByExistingDocument then only
                                // adjusts the select lists in that body for the action.
                                case "ItemType":
                                    {
                                        var itemType = _reqHelper.Inn.newItem(itName, "get");
                                        AddBaseBodyToItemTypeRequest(itemType.node, _reqHelper);
                                        result = GetRelationshipRequestByExistingDocument(itemType, action, languages);
                                        break;
                                    }
                                case "cmf_ContentType":
                                    {
                                        var itemType = _reqHelper.Inn.newItem(itName, "get");
                                        AddCmfContentToItemRequest(itemType.node, true);
                                        result = GetRelationshipRequestByExistingDocument(itemType, action, languages);
                                        break;
                                    }
                                case "cmf_TabularView":
                                    {
                                        var itemType = _reqHelper.Inn.newItem("cmf_TabularView", "get");
                                        AddCmfContentToItemRequest(itemType.node, false);
                                        result = GetRelationshipRequestByExistingDocument(itemType, action, languages);
                                        break;
                                    }
                                default:
                                    {
                                        // The caller's level is used only for types not listed
                                        // above. A null or blank level counts as "1". A
                                        // non-numeric level makes int.Parse throw FormatException,
                                        // which the catches below do not wrap.
                                        if (level == null || level.Trim().Length == 0)
                                        {
                                            level = "1";
                                        }
                                        result = GetRelationshipsRequestByLevel(itName, int.Parse(level, NumberFormatInfo.InvariantInfo), 0, action, languages);
                                        string addAttribute = string.Empty;
                                        // The extra selectors are appended only when the server
                                        // version supports them and the action is not
                                        // ExportLanguageResourcesOnly. For example, a select of
                                        // "a,b" becomes "a,b,xp-*($value, @explicit,
                                        // @permission_id), *[is_not_null()]".
                                        if (action != ImportExport.ExportLanguageResourcesOnly)
                                        {
                                            addAttribute = GetDefaultSelectAttribute(_reqHelper.InnovatorVersion);
                                        }
                                        if (!string.IsNullOrEmpty(addAttribute))
                                        {
                                            string addExpandableProperties = result.getAttribute("select");
                                            result.setAttribute("select", string.Join(",", new[] { addExpandableProperties, addAttribute }));
                                        }
                                        break;
                                    }
                            }
                            return result;
                        });
                    }).Value.dom.OuterXml;

                // A fresh Item is loaded from the template text, so per-item changes such as the
                // id stay out of the cached request.
                Item itDocOfCurType = _reqHelper.Inn.newItem();
                itDocOfCurType.loadAML(docString);
                itDocOfCurType.setProperty("id", item.idName);
                // Versionable types get the current generation's id from the helper; other types
                // keep the id of the exported item.
                if (_reqHelper.IsVersionable(item.typeName))
                {
                    itDocOfCurType.setProperty("id", _reqHelper.GetCurrentIdOfVersion(item.idName, item.typeName));
                }
                else
                {
                    itDocOfCurType.setProperty("id", item.idName);
                }

                XmlDocument itemDocument = _reqHelper.applyAML(itDocOfCurType.dom.OuterXml);
                RemoveSeparatelyExportedRelationships(itemDocument, packageElementIdsByElementType);
                RemoveSpecialRelationshipsIfNeed(item.typeName, itemDocument, _reqHelper);
                // Only elements already in the fetched response get the x-property rewrite; items
                // embedded by the later steps are added after it has run.
                ProcessXProperties(itemDocument);

                // For versionable types the exported document is keyed by config_id instead of a
                // generation id.
                if (_reqHelper.IsVersionable(item.typeName))
                {
                    ReplaceIdWithConfigId(itemDocument);
                }

                // Only these three types get an extra step: embedding the relationship's ItemType,
                // removing the sequence's current value, or embedding the Property behind each
                // form field.
                if (item.typeName == "RelationshipType")
                {
                    ProcessRelationshipType(itemDocument, action, languages);
                }
                else if (item.typeName == "Sequence")
                {
                    ProcessSequence(itemDocument);
                }
                else if (item.typeName == "Form")
                {
                    ProcessForm(itemDocument);
                }

                _reqHelper.processIndependentRelatedItems(itemDocument);
                // The first Item under the SOAP Result is the exported item itself.
                XmlElement dataTypeItem = (XmlElement)itemDocument.SelectSingleNode(SoapResultXPath + "/Item");
                if (dataTypeItem != null)
                {
                    _reqHelper.ProcessPropertiesOfTypeItem(dataTypeItem);
                }

                // dr_RelationshipFamily and ac_PolicyAccessItemAttribute both get their
                // dr_relationship_id references replaced by the referenced items.
                if (item.typeName == "dr_RelationshipFamily")
                {
                    IncludeDrRelationshipAsValue(itemDocument);
                }

                if (item.typeName == "ac_PolicyAccessItemAttribute")
                {
                    IncludeDrRelationshipAsValue(itemDocument);
                }

                if (item.typeName == "dac_DomainDefinition")
                {
                    IndentConditionXmlInDAC(itemDocument);
                }

                // Translation markers are set from the xml:lang children before export.xsl runs
                // and before non-localized content is pruned.
                MarkPropertiesWithTranslationsIfNeeded(itemDocument, action);

                CItemHelper.ApplyXsl(itemDocument, "export.xsl");

                // For a language-only export the document keeps only items with localized values.
                // If none remain, the method returns without creating the folder or writing a
                // file.
                if (action == ImportExport.ExportLanguageResourcesOnly)
                {
                    itemDocument = RemoveNotLocalizedProperties(itemDocument);
                    if (itemDocument == null) return;
                }

                RemovePermissionIdWhenItMatchesToDefaultPermission(itemDocument);

                // mp_MacPolicy and dr_RelationshipFamily hold their filter XML in different
                // properties, so each passes its own property name.
                if (item.typeName == "mp_MacPolicy")
                {
                    CdataFilterXml(itemDocument, "condition_xml");
                }

                if (item.typeName == "dr_RelationshipFamily")
                {
                    CdataFilterXml(itemDocument, "implementation_query");
                }

                _reqHelper.ReplaceReferencesToPolyLists(itemDocument);
                // References to other packages are stripped only when an exclusion table is
                // supplied.
                if (excludedRefs != null)
                {
                    _reqHelper.RemoveReferencesToAnotherPackages(item, itemDocument, packageName, excludedRefs);
                }

                _reqHelper.RemoveNamespaceNodes(itemDocument);
                _reqHelper.RemoveEmptyRelationships(itemDocument);
                // Translations are reordered and the i18n declaration is added only after the
                // helper's namespace-node removal and empty-relationship removal have run.
                OrderPropertiesWithTranslations(itemDocument, action);
                AddI18NNamespaceToAllRootItems(itemDocument, action);

                // The type folder is created on first use.
                if (!iOWrapper.DirectoryExists(typeFolder))
                {
                    iOWrapper.DirectoryCreateDirectory(typeFolder);
                }
                iOWrapper.XmlDocumentSaveWithSettings(itemDocument, pathToSave, null);
            }
            catch (XmlException ex)
            {
                // Only XML, XPath and null-reference failures are wrapped, into a CItemException
                // with code -1 that keeps the original as the inner exception. Any other exception
                // propagates unchanged.
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Can't export item.", ex);
            }
            catch (NullReferenceException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Can't export item.", ex);
            }
            catch (System.Xml.XPath.XPathException ex)
            {
                throw new CItemException(-1, ex.StackTrace, ex.Message + " Can't export item.", ex);
            }
        }

        /// <summary>
        /// Rewrites the first result item so that its id attribute holds its config_id, and points
        /// each direct relationship's source_id at that config_id. It also drops each
        /// relationship's own id attribute. For example, an item with id A and config_id C ends up
        /// with id C and relationship source_id C, whichever generation was fetched. The item needs
        /// a config_id child; without one, reading InnerText throws NullReferenceException, which
        /// Export wraps.
        /// </summary>
        private void ReplaceIdWithConfigId(XmlDocument xmlDoc)
        {
            var mainElement = xmlDoc.SelectSingleNode(".//*[local-name(.)='Result']/Item/config_id").InnerText;
            var currElement = xmlDoc.SelectSingleNode(".//*[local-name(.)='Result']/Item");
            currElement.Attributes.SetNamedItem(_reqHelper.createAttr("id", mainElement, xmlDoc));

            var mainElementNode = currElement.SelectNodes("Relationships/Item/source_id");
            for (int i = 0; i < mainElementNode.Count; i++)
            {
                mainElementNode[i].InnerText = mainElement;
            }

            var relatedElementNode = currElement.SelectNodes("Relationships/Item");
            for (int i = 0; i < relatedElementNode.Count; i++)
            {
                relatedElementNode[i].Attributes.RemoveNamedItem("id");
            }
        }

        /// <summary>
        /// Returns the extra select terms for x-property values with their explicit and
        /// permission_id attributes and for every non-null property. Because &amp;&amp; binds
        /// tighter than ||, version 12.0 qualifies and 11 with service pack 12 qualifies, while 11
        /// with service pack 11 or any version 10 gets an empty string.
        /// </summary>
        internal static string GetDefaultSelectAttribute(ArasVersion version)
        {
            if (version.Major > 11 || version.Major == 11 && version.ServicePack >= 12)
            {
                return "xp-*($value, @explicit, @permission_id), *[is_not_null()]";
            }
            return String.Empty;
        }

        /// <summary>
        /// Replaces the id text of each direct relationship's dr_relationship_id with the full
        /// dr_Relationship item fetched by that id, so the reference is exported as a value. If the
        /// fetch returns no item, the property is left empty.
        /// </summary>
        private void IncludeDrRelationshipAsValue(XmlDocument xmlDoc)
        {
            XmlNodeList lstRelatedId = xmlDoc.SelectNodes(".//*[local-name(.)='Result']/Item/Relationships/Item/dr_relationship_id");

            if (lstRelatedId == null)
            {
                return;
            }

            foreach (XmlNode refId in lstRelatedId)
            {
                string relId = refId.InnerText;
                refId.InnerText = string.Empty;
                XmlNode query = xmlDoc.CreateNode(XmlNodeType.Element, "Item", "");
                query.Attributes.SetNamedItem(_reqHelper.createAttr("type", "dr_Relationship", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("action", "get", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("id", relId, xmlDoc));
                XmlNode relProps = _reqHelper.applyAML(query.OuterXml)?.SelectSingleNode(".//*[local-name(.)='Result']/Item");
                if (relProps != null)
                {
                    // A path beginning with // searches the whole response document that relProps
                    // belongs to and takes the first implementation_query found.
                    XmlNode implementationQuery = relProps.SelectSingleNode("//implementation_query");
                    if (null != implementationQuery)
                    {
                        // Parsing and re-serializing through XDocument indents the query text; the
                        // text must be well-formed XML or Parse throws XmlException.
                        var document = System.Xml.Linq.XDocument.Parse(implementationQuery.InnerText);
                        implementationQuery.InnerText = document.ToString();
                    }

                    // ImportNode is required because a node from another XmlDocument cannot be
                    // appended directly; true copies the whole subtree.
                    refId.AppendChild(xmlDoc.ImportNode(relProps, true));
                }
            }
        }

        /// <summary>
        /// Embeds the relationship's ItemType in place of relationship_id. It builds an ItemType
        /// get by that id with the same embedded body used for ItemType exports, adjusts its
        /// selects for the action, and appends the fetched item under the emptied relationship_id.
        /// When the RelationshipType has a source_id, the root item also gets a dependencyLevel
        /// attribute computed by the helper from that source id. A missing relationship_id throws
        /// NullReferenceException, which Export wraps.
        /// </summary>
        private void ProcessRelationshipType(XmlDocument xmlDoc, ImportExport action, string[] languages)
        {
            XmlNode relTypeNode = xmlDoc.SelectSingleNode(".//*[local-name(.)='Result']/Item/relationship_id");
            string relId = relTypeNode.InnerText;
            relTypeNode.InnerText = string.Empty;
            XmlNode query = xmlDoc.CreateNode(XmlNodeType.Element, "Item", "");
            query.Attributes.SetNamedItem(_reqHelper.createAttr("type", "ItemType", xmlDoc));
            query.Attributes.SetNamedItem(_reqHelper.createAttr("action", "get", xmlDoc));
            query.Attributes.SetNamedItem(_reqHelper.createAttr("id", relId, xmlDoc));
            AddBaseBodyToItemTypeRequest(query, _reqHelper);

            Item itemQuery = _reqHelper.Inn.newItem();
            itemQuery.loadAML(query.OuterXml);
            itemQuery = GetRelationshipRequestByExistingDocument(itemQuery, action, languages);

            XmlDocument itemDocumentWithSource = _reqHelper.applyAML(itemQuery.dom.OuterXml);
            if (itemDocumentWithSource != null)
            {
                XmlNode itemNode = itemDocumentWithSource.SelectSingleNode(".//*[local-name(.)='Result']/Item");
                if (itemNode != null)
                {
                    relTypeNode.AppendChild(xmlDoc.ImportNode(itemNode, true));
                    XmlNode sourceNode = xmlDoc.SelectSingleNode(".//*[local-name(.)='Result']/Item/source_id");
                    if (sourceNode != null)
                    {
                        int dependencyLevel = _reqHelper.getDepencyLevel(sourceNode.InnerText, 0);
                        XmlNode itemFromTypeNode = xmlDoc.SelectSingleNode(".//*[local-name(.)='Result']/Item");
                        XmlAttribute dependencyLevelAtributeNode = xmlDoc.CreateAttribute("dependencyLevel");
                        // The level is written with invariant digits so that the attribute does
                        // not depend on the current culture.
                        dependencyLevelAtributeNode.Value = dependencyLevel.ToString(NumberFormatInfo.InvariantInfo);
                        itemFromTypeNode.Attributes.SetNamedItem(dependencyLevelAtributeNode);
                    }
                }
            }
        }

        /// <summary>
        /// Drops current_value from the first Sequence item in the document; nothing changes if
        /// that item or property is absent.
        /// </summary>
        private static void ProcessSequence(XmlDocument xmlDoc)
        {
            XmlNode actualNode = xmlDoc.SelectSingleNode("//Item[@type='Sequence']");
            if (actualNode != null)
            {
                XmlNode currentOwningUserNode = actualNode.SelectSingleNode("current_value");
                if (currentOwningUserNode != null)
                {
                    actualNode.RemoveChild(currentOwningUserNode);
                }
            }
        }

        /// <summary>
        /// For each Field's propertytype_id, fetches the Property by id, selecting only name and
        /// source_id from a first page of size one, and replaces the id text with that item. A
        /// CItemException with faultcode 0 gets a localized detail naming the field and is
        /// rethrown. With any other faultcode the exception is ignored and the field keeps the
        /// plain id. A null response or a response without an item also leaves the id in place.
        /// </summary>
        private void ProcessForm(XmlDocument xmlDoc)
        {
            XmlNodeList propertiesNodes = xmlDoc.SelectNodes("//Item[@type='Field']/propertytype_id");
            for (int i = 0; i < propertiesNodes.Count; i++)
            {
                XmlNode propertyNode = propertiesNodes[i];
                // A Field without a name element contributes an empty name to the error message.
                string fieldName = propertyNode.ParentNode.SelectSingleNode("name") != null ? propertyNode.ParentNode.SelectSingleNode("name").InnerText : "";
                XmlNode query = xmlDoc.CreateNode(XmlNodeType.Element, "Item", "");
                string propId = propertyNode.InnerText;
                query.Attributes.SetNamedItem(_reqHelper.createAttr("type", "Property", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("action", "get", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("id", propId, xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("select", "name,source_id", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("page", "1", xmlDoc));
                query.Attributes.SetNamedItem(_reqHelper.createAttr("pagesize", "1", xmlDoc));
                XmlDocument response = null;
                try
                {
                    response = _reqHelper.applyAML(query.OuterXml);
                }
                catch (CItemException ex)
                {
                    if (ex.faultcode == 0)
                    {
                        string fieldTypeName = propertyNode.Attributes.GetNamedItem("keyed_name") != null ? propertyNode.Attributes.GetNamedItem("type").Value : "";
                        ex.faultdetail = ResourceManager.ResourceManagerInstance.GetMessage("UnableToGetPropertyForField", new[] { fieldTypeName, fieldName });
                        throw;
                    }
                }

                if (response != null)
                {
                    XmlNode propItem = response.SelectSingleNode(".//*[local-name(.)='Result']/Item");
                    if (propItem != null)
                    {
                        propertyNode.InnerText = string.Empty;
                        propertyNode.AppendChild(xmlDoc.ImportNode(propItem, true));
                    }
                }
            }
        }

        /// <summary>
        /// Re-formats each dac_SubdomainPermission condition_xml with one-space indentation and
        /// CRLF line breaks, then stores the formatted markup back as escaped text.
        /// </summary>
        private static void IndentConditionXmlInDAC(XmlNode xmlDoc)
        {
            XmlNodeList filterNodes = xmlDoc.SelectNodes("//Item[@type='dac_SubdomainPermission']/condition_xml");
            if (filterNodes == null) return;
            foreach (XmlNode filterNode in filterNodes)
            {
                var sb = new StringBuilder();
                // ConformanceLevel.Auto lets the writer accept a fragment with several top-level
                // nodes, and OmitXmlDeclaration keeps a declaration out of the stored text.
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = " ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace,
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Auto
                };
                using (XmlWriter writer = XmlWriter.Create(sb, settings))
                {
                    //written condition XML may use either 0 or 1 level of codding, depending on the way of dac permission saving.
                    // To handle even XMLs with codding (because we use XML indentation which doesn't work for codding-free XMLs), we must convert it to a single form - uncoded.
                    filterNode.InnerXml = WebUtility.HtmlDecode(filterNode.InnerXml);
                    // WriteContentTo writes the decoded child nodes, so the indentation applies to
                    // real elements rather than to escaped text.
                    filterNode.WriteContentTo(writer);
                }

                // It looks like a bug in mssql, but it is fact that it saves xml as-is when statement is 'filterNode.InnerText = sb.ToString();'. So, CData saves normally.
                // At the same time, oracle correctly handles both statements (for root node it correctly replaced '<' with '&lt;', so there is no regression for this statement).
                // To make oracle to work correctly, we must code '<' symbol manually.
                filterNode.InnerXml = WebUtility.HtmlEncode(sb.ToString());
            }
        }

        /// <summary>
        /// For every Item that has the given property, edits that property's inner markup as text.
        /// It inserts the CDATA opening after each &lt;filter_xml&gt; unless that opening is
        /// already present, and inserts the closing sequence before each &lt;/filter_xml&gt; unless
        /// that sequence is already present. It then HTML-decodes the whole markup and assigns it
        /// back, which parses it. Regex.Escape makes each pattern a literal match, and Replace
        /// changes every occurrence.
        /// </summary>
        private static void CdataFilterXml(XmlDocument xmlDoc, string xPath)
        {
            foreach (XmlElement item in xmlDoc.SelectNodes("//Item"))
            {
                XmlNode filterNode = item.SelectSingleNode(xPath);
                if (filterNode != null)
                {
                    var regxOpen = new Regex(Regex.Escape("<filter_xml><![CDATA["));
                    if (!regxOpen.IsMatch(filterNode.InnerXml))
                    {
                        var regxOpen2 = new Regex(Regex.Escape("<filter_xml>"));
                        filterNode.InnerXml = regxOpen2.Replace(filterNode.InnerXml, "<filter_xml><![CDATA[");
                    }

                    var regx = new Regex(Regex.Escape("]]]]><![CDATA[></filter_xml>"));
                    if (!regx.IsMatch(filterNode.InnerXml))
                    {
                        var regx2 = new Regex(Regex.Escape("</filter_xml>"));
                        filterNode.InnerXml = regx2.Replace(filterNode.InnerXml, "]]]]><![CDATA[></filter_xml>");
                    }

                    filterNode.InnerXml = WebUtility.HtmlDecode(filterNode.InnerXml);
                }
            }
        }

        /// <summary>
        /// Drops permission_id from Items that fall into one of three cases. The first is items
        /// whose ItemType is a relationship using source access. The second is items whose
        /// permission equals the Permission reached through the first Allowed Permission
        /// relationship of their ItemType. The third is items whose ItemType document the helper
        /// does not return. For example, an item whose permission_id equals its ItemType's allowed
        /// permission id loses the property, while one with a different permission keeps it.
        /// </summary>
        private void RemovePermissionIdWhenItMatchesToDefaultPermission(XmlNode xmlDoc)
        {
            foreach (XmlElement itemNode in xmlDoc.SelectNodes("//Item"))
            {
                XmlNode permissionIdNode = itemNode.SelectSingleNode("permission_id");
                if (permissionIdNode != null)
                {
                    bool removePermId = false;
                    string itemType = itemNode.GetAttribute("type");
                    XmlDocument itemTypeItem = _reqHelper.GetItemType(itemType);
                    if (itemTypeItem != null)
                    {
                        XmlNode result = itemTypeItem.SelectSingleNode(SoapResultXPath);
                        // Both flags compare ordinally against "1", so any other value counts as
                        // false. The ItemType document must contain these elements, or reading
                        // InnerText throws.
                        bool isRelationship = string.Equals(result.SelectSingleNode("Item/is_relationship").InnerText, "1", StringComparison.Ordinal);
                        bool useDefaultSrcPerm = string.Equals(result.SelectSingleNode("Item/use_src_access").InnerText, "1", StringComparison.Ordinal);
                        if (isRelationship && useDefaultSrcPerm)
                        {
                            removePermId = true;
                        }
                        else
                        {
                            if (string.Equals(result.SelectSingleNode("Item/Relationships/Item[@type='Allowed Permission']/related_id/Item[@type='Permission']/id").InnerText,
                                permissionIdNode.InnerText, StringComparison.Ordinal))
                            {
                                removePermId = true;
                            }
                        }
                    }
                    else
                    {
                        // it is signal that ItemType has broken reference to permission or something like this
                        removePermId = true;
                    }

                    if (removePermId)
                    {
                        itemNode.RemoveChild(permissionIdNode);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the root element of an embedded request body under query, so the ItemType
        /// request asks for the structure that body describes. Servers with a major version below
        /// 11, such as 10 or 9, get the alternative resource; version 11 and later get the default
        /// one. The resource name must match an embedded resource, or the stream is null and Load
        /// fails.
        /// </summary>
        private static void AddBaseBodyToItemTypeRequest(XmlNode query, ICItemHelper helper)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string resourceFilePath = "Aras.Tools.SolutionUpgrade.BaseItemTypeRequestBody.xml";
            if (helper.InnovatorVersion.Major < 11)
            {
                resourceFilePath = "Aras.Tools.SolutionUpgrade.BaseItemTypeRequestBodyFor10.0And9.4.xml";
            }
            using (Stream stream = currentAssembly.GetManifestResourceStream(resourceFilePath))
            {
                XmlDocument baseRequest = CItemHelper.CreateNewXmlDocument();
                baseRequest.Load(stream);
                query.AppendChild(query.OwnerDocument.ImportNode(baseRequest.DocumentElement, true));
            }
        }

        /// <summary>
        /// Works like AddBaseBodyToItemTypeRequest but picks the content-type body or the
        /// tabular-view body, with no version switch.
        /// </summary>
        private static void AddCmfContentToItemRequest(XmlNode query, bool isContentType)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string resourceFilePath =
                isContentType ?
                    "Aras.Tools.SolutionUpgrade.BaseCmfContentTypeRequestBody.xml" :
                    "Aras.Tools.SolutionUpgrade.BaseCmfTabularViewRequestBody.xml";
            using (Stream stream = currentAssembly.GetManifestResourceStream(resourceFilePath))
            {
                XmlDocument baseRequest = CItemHelper.CreateNewXmlDocument();
                baseRequest.Load(stream);
                query.AppendChild(query.OwnerDocument.ImportNode(baseRequest.DocumentElement, true));
            }
        }

        /// <summary>
        /// Removes direct relationships whose type and id are listed among the package's own
        /// elements. The SelectNodes list is read lazily, so it is copied before nodes are removed.
        /// </summary>
        private static void RemoveSeparatelyExportedRelationships(XmlDocument xmlDoc, Dictionary<string, HashSet<string>> packageElementIdsByElementType)
        {
            foreach (XmlElement relationshipsItem in xmlDoc.SelectNodes("//Result/Item/Relationships/Item").Cast<XmlElement>().ToList())
            {
                string itemType = relationshipsItem.GetAttribute("type");
                string itemId = relationshipsItem.GetAttribute("id");

                HashSet<string> ids;
                // For example, with a map of {"Property": {"P1"}}, a direct relationship Item of
                // type "Property" with id "P1" is removed, while one with id "P2" stays. Types
                // absent from the map are always kept.
                if (packageElementIdsByElementType.TryGetValue(itemType, out ids) && ids.Contains(itemId))
                {
                    relationshipsItem.ParentNode.RemoveChild(relationshipsItem);
                }
            }
        }

        /// <summary>
        /// Only ItemType and xClassificationTree responses are changed; every other type passes
        /// through untouched.
        /// </summary>
        private static void RemoveSpecialRelationshipsIfNeed(string type, XmlDocument item, ICItemHelper helper)
        {
            switch (type)
            {
                case "ItemType":
                    RemoveAutoGeneratedRelationships(item, helper);
                    break;
                case "xClassificationTree":
                    RemoveSystemRelationshipsFromXTree(item, helper);
                    break;
            }
        }

        /// <summary>
        /// Wraps the response in an Item positioned on the result item, then removes the
        /// xClass_xProperty_Flatten relationships of each xClass relationship.
        /// </summary>
        private static void RemoveSystemRelationshipsFromXTree(XmlDocument itemDom, ICItemHelper helper)
        {
            Item itemFromDom = helper.Inn.newItem();
            itemFromDom.dom = itemDom;
            itemFromDom.node = (XmlElement)itemDom.SelectSingleNode(Item.XPathResultItem);
            Item xClasses = itemFromDom.getRelationships("xClass");
            for (int i = 0; i < xClasses.getItemCount(); i++)
            {
                RemoveRelationshipsByType("xClass_xProperty_Flatten", xClasses.getItemByIndex(i));
            }
        }

        /// <summary>
        /// Removes ItemType relationships generated by content types. After dropping the first
        /// Client Event tied to cmf_OnShowContainer, it queries the cmf_ContentType whose
        /// linked_item_type is this ItemType's id, together with its element types and their
        /// property types. For each element type and each property type, it removes the ItemType
        /// relationship whose relationship_id equals that element's generated_type. It returns
        /// early when the ItemType cannot be read from the document, the query fails, or the result
        /// is empty.
        /// </summary>
        private static void RemoveAutoGeneratedRelationships(XmlDocument item, ICItemHelper helper)
        {
            // Delete Client Event relationship for cmf_OnShowContainer if exist. This relationship generated automacalliy on ShowContainer user action. 
            var clientEvent = item.SelectSingleNode("//Relationships/Item[@type='Client Event' and related_id[@keyed_name='cmf_OnShowContainer']]");
            if (clientEvent != null && clientEvent.ParentNode != null)
            {
                clientEvent.ParentNode.RemoveChild(clientEvent);
            }

            Item itemType = helper.Inn.getItemInDom(item);
            if (itemType == null || itemType.isEmpty() || itemType.isError()) return;

            // The {0} placeholder receives the ItemType id; the tabs only format the AML text.
            const string cmfQueryFormat = "<AML>" + "\t<Item type=\"cmf_ContentType\" action=\"get\" select=\"id\">" +
                                          "\t\t<linked_item_type>{0}</linked_item_type>" + "\t\t<Relationships>" +
                                          "\t\t\t<Item type=\"cmf_ElementType\" select=\"generated_type\" >" +
                                          "\t\t\t\t<Relationships>" + "\t\t\t\t\t<Item type=\"cmf_PropertyType\" select=\"generated_type\" />" +
                                          "\t\t\t\t</Relationships>" + "\t\t\t</Item>" + "\t\t</Relationships>" + "\t</Item></AML>";

            string query = string.Format(cmfQueryFormat, itemType.getID());
            Item result = helper.Inn.applyAML(query);
            // An empty answer is recognised both through isError and through the literal <Empty />
            // markup.
            if (result.isError() ||
                result.dom.InnerXml.Equals("<Empty />", StringComparison.Ordinal)) return;

            Item relationships = result.getRelationships();
            for (int i = 0; i < relationships.getItemCount(); i++)
            {
                Item cmfItem = relationships.getItemByIndex(i);
                RemoveRelationshipHelper(cmfItem, itemType);

                Item sonItems = cmfItem.getRelationships();
                for (int j = 0; j < sonItems.getItemCount(); j++)
                {
                    RemoveRelationshipHelper(sonItems.getItemByIndex(j), itemType);
                }
            }
        }

        /// <summary>
        /// Removes each relationship of the given type from item, walking the list fetched before
        /// any removal.
        /// </summary>
        private static void RemoveRelationshipsByType(string typeToRemove, Item item)
        {
            Item relationships = item.getRelationships(typeToRemove);
            for (int i = 0; i < relationships.getItemCount(); i++)
            {
                Item relationship = relationships.getItemByIndex(i);
                item.removeRelationship(relationship);
            }
        }

        /// <summary>
        /// Builds an XPath from generated_type and removes the matching relationship from the
        /// ItemType. For example, a generated_type of X removes
        /// Relationships/Item[relationship_id='X'].
        /// </summary>
        private static void RemoveRelationshipHelper(Item cmfItem, Item itemType)
        {
            string about = cmfItem.getProperty("generated_type");
            Item toDel = itemType.getItemsByXPath("Relationships/Item[relationship_id='" + about + "']");
            itemType.removeRelationship(toDel);
        }

        /// <summary>
        /// Gives each x-property element a set attribute, placed first, that lists permission_id
        /// plus explicit and value when those apply. An explicit attribute other than "1" is
        /// removed, and so is an is_null of "0". A missing permission_id attribute is added as
        /// empty. For example, &lt;xp-a explicit="1"&gt; becomes &lt;xp-a
        /// set="permission_id|explicit|value" explicit="1" permission_id=""&gt;.
        /// </summary>
        private static void ProcessXProperties(XmlDocument xmlDoc)
        {
            foreach (XmlElement item in xmlDoc.SelectNodes("//Item/node()[starts-with(name(), 'xp-')]"))
            {
                var set = "permission_id";
                if (item.GetAttribute("explicit") == "1")
                {
                    set += "|explicit";
                }
                else
                {
                    item.RemoveAttribute("explicit");
                }

                // GetAttribute returns an empty string when is_null is absent, so a missing
                // is_null counts as null and adds |value.
                if (item.GetAttribute("is_null") != "0")
                {
                    set += "|value";
                }
                else
                {
                    item.RemoveAttribute("is_null");
                }

                if (!item.HasAttribute("permission_id"))
                {
                    item.SetAttribute("permission_id", String.Empty);
                }

                XmlAttribute setAttr = item.OwnerDocument.CreateAttribute("set");
                setAttr.Value = set;
                if (item.Attributes.Count > 0)
                {
                    item.Attributes.InsertBefore(setAttr, item.Attributes[0]);
                }
                else
                {
                    item.SetAttributeNode(setAttr);
                }
            }
        }

        /// <summary>
        /// Queries the ItemType by name with its ml_string Property relationships and returns their
        /// names, followed by one suffixed name per language other than "en". For example,
        /// properties label and description with languages en and de give label, description,
        /// label_de, description_de.
        /// </summary>
        private List<string> GetMultilangualPropertyNamesForItemType(string itemTypeName, IEnumerable<string> languages)
        {
            List<string> propertyNames = new List<string>();

            Item itemTypeGet = _reqHelper.Inn.newItem("ItemType", "get");
            itemTypeGet.setAttribute("select", "id");
            itemTypeGet.setProperty("name", itemTypeName);
            Item itemTypeRel = itemTypeGet.createRelationship("Property", "get");
            itemTypeRel.setAttribute("select", "name");
            itemTypeRel.setProperty("data_type", "ml_string");
            Item res = itemTypeGet.apply();
            Item item = res.getItemsByXPath("Relationships/Item");
            if (item.getItemCount() > 0)
            {
                for (int i = 0; i < item.getItemCount(); i++)
                {
                    propertyNames.Add(item.getItemByIndex(i).getProperty("name"));
                }
            }
            else if (!res.isError() || !res.isEmpty())
            {
                propertyNames.Add(res.getItemsByXPath("Relationships/Item").getProperty("name"));
            }

            // Add all xml:lang specific properties.
            var modifiedNames = new List<string>();
            foreach (var propertyName in propertyNames)
            {
                foreach (var language in languages)
                {
                    if (language == "en") continue; // 'base' language should be skipped, as such properties is not translations.
                    modifiedNames.Add(propertyName + "_" + language);
                }
            }
            // The suffixed names are appended after all base names. languages is enumerated once
            // per base name and is not touched when there are no ml_string properties.
            propertyNames.AddRange(modifiedNames);

            return propertyNames;
        }

        /// <summary>
        /// Builds a get request for itemTypeName that nests one get per RelationshipType whose
        /// source is that type, recursing until currentLevel reaches level. Because currentLevel is
        /// incremented on entry, level 0 gives no nested items. Level 1 gives the direct
        /// relationship gets, and level 2 gives each of those its own relationship gets. Every call
        /// issues several server queries, so deeper levels multiply the number of calls.
        /// </summary>
        private Item GetRelationshipsRequestByLevel(string itemTypeName, int level, int currentLevel, ImportExport action, IEnumerable<string> languages)
        {
            Item query = _reqHelper.Inn.newItem(itemTypeName, "get");
            currentLevel++;
            if (currentLevel <= level)
            {
                // When the type's related_id property has a data_source, a request for that
                // data-source type becomes the related_id of this request.
                Item itemTypeGet = _reqHelper.Inn.newItem("ItemType", "get");
                itemTypeGet.setProperty("name", itemTypeName);
                Item propertyGet = _reqHelper.Inn.newItem("Property", "get");
                propertyGet.setAttribute("select", "id");
                propertyGet.setProperty("name", "related_id");
                propertyGet.setAttribute("select", "data_source");
                itemTypeGet.addRelationship(propertyGet);
                itemTypeGet.setAttribute("select", "id");
                var itemTypeResult = itemTypeGet.apply();

                if (!itemTypeResult.isError() && !itemTypeResult.isEmpty())
                {
                    // Only a single matching Property yields a data source name; zero or several
                    // give an empty name and no related_id request.
                    var itemProperty = itemTypeResult.getItemsByXPath("../Item/Relationships/Item");
                    var dataSourceName = itemProperty.getItemCount() == 1
                        ? itemProperty.getPropertyAttribute("data_source", "name")
                        : string.Empty;

                    // loop only if related_id is of item type other than Item
                    if (!string.IsNullOrEmpty(dataSourceName))
                    {
                        // currentLevel is stepped back so that the related type is built at the
                        // same depth as this type rather than one level deeper, then restored for
                        // the relationship loop.
                        currentLevel--;
                        var dataSourceRequest = GetRelationshipsRequestByLevel(dataSourceName, level, currentLevel, action, languages);
                        query.setPropertyItem("related_id", dataSourceRequest);
                        currentLevel++;
                    }
                }

                if (action == ImportExport.ExportLanguageResourcesOnly)
                {
                    var multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(itemTypeName, languages);
                    if (multilangualPropertyNames.Any())
                    {
                        // For example, ItemType with localized names label and label_de gets
                        // "label,label_de,config_id,relationship_id,related_id,name,is_versionable".
                        query.setAttribute("select", string.Join(",", multilangualPropertyNames) + ",config_id,relationship_id,related_id" + GetAdditionalSelectString(itemTypeName));
                    }
                    else
                    {
                        query.setAttribute("select", "id,config_id,relationship_id,related_id");
                    }
                }

                if (action == ImportExport.ExportMetadataWithLanguageResources)
                {
                    var multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(itemTypeName, languages);
                    if (multilangualPropertyNames.Any())
                    {
                        query.setAttribute("select", string.Join(",", multilangualPropertyNames) + ",*[is_not_null()]");
                    }
                    else
                    {
                        query.setAttribute("select", "*[is_not_null()]");
                    }
                }

                // Check relationship of type <itemTypeName>.
                Item relationshipsOfItemType = _reqHelper.Inn.newItem("RelationshipType", "get");
                relationshipsOfItemType.setAttribute("select", "name");
                // The RelationshipType query filters by the source ItemType's name and returns
                // only the relationship names.
                relationshipsOfItemType.createPropertyItem("source_id", "ItemType", "get").setProperty("name", itemTypeName);
                Item relationshipsOfItemTypeResult = relationshipsOfItemType.apply();

                for (int i = 0; i < relationshipsOfItemTypeResult.getItemCount(); i++)
                {
                    string relItemTypeName = relationshipsOfItemTypeResult.getItemByIndex(i).getProperty("name");
                    Item newRelItem = _reqHelper.Inn.newItem(relItemTypeName, "get");

                    if (action == ImportExport.ExportLanguageResourcesOnly)
                    {
                        // Under a language-only export, Property relationships keep all non-null
                        // properties besides the localized names; other relationship types keep
                        // only the localized names and reference ids.
                        if (relItemTypeName == "Property")
                        {
                            var multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(relItemTypeName, languages);
                            if (multilangualPropertyNames.Any())
                            {
                                newRelItem.setAttribute("select",
                                                        string.Join(",", multilangualPropertyNames) +
                                                        ",*[is_not_null()]");
                            }
                        }
                        else
                        {
                            var multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(relItemTypeName, languages);
                            if (multilangualPropertyNames.Any())
                            {
                                newRelItem.setAttribute("select",
                                                        string.Join(",", multilangualPropertyNames) + ",related_id" + GetAdditionalSelectString(relItemTypeName));
                            }
                            else
                            {
                                newRelItem.setAttribute("select", "id,config_id,relationship_id,related_id");
                            }
                        }
                    }

                    if (action == ImportExport.ExportMetadataWithLanguageResources)
                    {
                        var multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(relItemTypeName, languages);
                        if (multilangualPropertyNames.Any())
                        {
                            newRelItem.setAttribute("select", string.Join(",", multilangualPropertyNames) + ",*[is_not_null()]");
                        }
                    }

                    // Below the target depth, the relationship is built recursively and the
                    // prepared newRelItem with its select is discarded; at the deepest level,
                    // newRelItem is used directly.
                    if (currentLevel < level)
                    {
                        Item relItem = GetRelationshipsRequestByLevel(relItemTypeName, level, currentLevel, action, languages);
                        query.addRelationship(relItem);
                    }
                    else
                    {
                        query.addRelationship(newRelItem);
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Sets select on every Item in the request, including those inside the embedded body, by
        /// rules like those in GetRelationshipsRequestByLevel. Actions other than the two language
        /// actions leave the request unchanged. The same Item is modified and returned.
        /// </summary>
        private Item GetRelationshipRequestByExistingDocument(Item item, ImportExport action, IEnumerable<string> languages)
        {
            var allItems = item.getItemsByXPath("//Item");
            for (int i = 0; i < allItems.getItemCount(); i++)
            {
                var curItem = allItems.getItemByIndex(i);
                var curItemType = curItem.getType();
                List<string> multilangualPropertyNames = null;

                if (action == ImportExport.ExportLanguageResourcesOnly)
                {
                    if (curItemType == "Property")
                    {
                        multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(curItemType, languages);
                        if (multilangualPropertyNames.Any())
                        {
                            curItem.setAttribute("select",
                                                    string.Join(",", multilangualPropertyNames) +
                                                    ",*[is_not_null()]");
                        }
                    }
                    else
                    {
                        multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(curItemType, languages);
                        if (multilangualPropertyNames.Any())
                        {
                            curItem.setAttribute("select",
                                                    string.Join(",", multilangualPropertyNames) + ",config_id,relationship_id,related_id" + GetAdditionalSelectString(curItemType));
                        }
                        else
                        {
                            curItem.setAttribute("select", "id,config_id,relationship_id,related_id");
                        }
                    }
                }

                if (action == ImportExport.ExportMetadataWithLanguageResources)
                {
                    multilangualPropertyNames = GetMultilangualPropertyNamesForItemType(curItemType, languages);
                    if (multilangualPropertyNames.Any())
                    {
                        curItem.setAttribute("select", string.Join(",", multilangualPropertyNames) + ",*[is_not_null()]");
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Returns ",name,is_versionable" only for ItemType, so that those two properties are
        /// fetched alongside the localized ones; any other type gets an empty string.
        /// </summary>
        private static string GetAdditionalSelectString(string itemType)
        {
            return (itemType == "ItemType") ? ",name,is_versionable" : string.Empty;
        }

        /// <summary>
        /// For a language-only export, marks each Property item with export_has_translations="1"
        /// when it has a child with a non-empty value whose xml:lang is not EN in any letter case.
        /// </summary>
        private static void MarkPropertiesWithTranslationsIfNeeded(XmlDocument xmlDoc, ImportExport action)
        {
            if (action == ImportExport.ExportLanguageResourcesOnly)
            {
                var nm = new XmlNamespaceManager(xmlDoc.NameTable);
                foreach (XmlNode property in xmlDoc.SelectNodes("//Item[@type='Property']"))
                {
                    // The xml prefix is predefined in every XmlNamespaceManager, so @xml:lang
                    // resolves without AddNamespace.
                    if (property.SelectNodes("*[@xml:lang]", nm).Cast<XmlNode>().
                        Where(n => n.Attributes["xml:lang"]?.Value?.ToUpperInvariant() != "EN" && !string.IsNullOrEmpty(n.InnerText)).
                        Any())
                    {
                        var exportingItemHasTranslation = xmlDoc.CreateAttribute("export_has_translations");
                        exportingItemHasTranslation.Value = "1";
                        property.Attributes.Append(exportingItemHasTranslation);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps every Item that has a child with a non-empty xml:lang, together with all its
        /// ancestors, its xml:lang children and its source_id; all other elements are removed. For
        /// example, an Item with name xml:lang="de" and a plain description keeps name and
        /// source_id and loses description. An Item with no localized child is removed unless it is
        /// an ancestor of one that qualifies. When something is kept, the caller's document is
        /// reloaded from the result and returned.
        /// </summary>
        private static XmlDocument RemoveNotLocalizedProperties(XmlDocument xmlDoc)
        {
            string[] significantProps = { "source_id" };
            var xmlLangName = XName.Get("lang", "http://www.w3.org/XML/1998/namespace");
            var xmlDocument = XDocument.Parse(xmlDoc.OuterXml);

            var validElements = xmlDocument.Descendants()
                .Where(i => i.Name == "Item" && i.Elements().Any(p => !string.IsNullOrEmpty(p.Attribute(xmlLangName)?.Value)))
                .Select(i => new { item = i, props = i.Elements().Where(p => !string.IsNullOrEmpty(p.Attribute(xmlLangName)?.Value) || significantProps.Contains(p.Name.ToString())) })
                .SelectMany(i => i.item.AncestorsAndSelf().Concat(i.props)); // add all ancestors as well. Needed for hierarchical entities, for ex., for WF activities
            // Except compares element references. The list is materialized before removal so that
            // removing nodes does not disturb the Descendants enumeration. When nothing qualifies,
            // the root element is removed as well.
            var propsToRemove = xmlDocument.Descendants().Except(validElements).ToList();
            propsToRemove.ForEach(i => i.Remove());

            string resultXmlString = xmlDocument.ToString(SaveOptions.DisableFormatting);

            // If the result of the removal isn't any Item, then return 'null'. In this case 'validElements' list is empty.
            if (string.IsNullOrEmpty(resultXmlString))
            {
                return null;
            }

            xmlDoc.LoadXml(resultXmlString);

            return xmlDoc;
        }

        /// <summary>
        /// Moves each prefixed xml:lang element to directly after the unprefixed element with the
        /// same local name under the same parent. A clone is used because the node is inserted
        /// before the original is removed. Each moved node lands right after the base, so
        /// translations processed in the order de then fr end up as base, fr, de.
        /// </summary>
        private static void OrderPropertiesWithTranslations(XmlDocument xmlDoc, ImportExport action)
        {
            // It isn't needed to sort attributes on the client, only containing elements.
            // It is defaultly done on server when we work with attributes (e.g. with properties of Item, whose values has been changed by apply and saved to database) - see 'xp_sortXmlByCulture' for details.
            // But XmlDocument.Load() refreshes the document, including sorting multilangualy by .net code (which has different specific, than server-side sorting).
            // To return the order as it was exported (to preserve file integrity between import-export operations) - do smth like on server - move it to the proper after-neighbor.
            if (action == ImportExport.ExportLanguageResourcesOnly || action == ImportExport.ExportMetadataWithLanguageResources)
            {
                var items = xmlDoc.SelectNodes("//node()[@xml:lang]", new XmlNamespaceManager(xmlDoc.NameTable)).Cast<XmlNode>().ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    if (!string.IsNullOrEmpty(items[i].Prefix))
                    {
                        for (int j = 0; j < items.Count; j++)
                        {
                            // The base element must itself carry xml:lang to be in the list; if no
                            // base is found, the translation stays where it is.
                            if (items[j].LocalName == items[i].LocalName && object.Equals(items[j].ParentNode, items[i].ParentNode) && string.IsNullOrEmpty(items[j].Prefix))
                            {
                                items[j].ParentNode.InsertAfter(items[i].Clone(), items[j]);
                                items[j].ParentNode.RemoveChild(items[i]);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For the two language actions, declares the i18n prefix on each Item directly under an
        /// AML element. The declaration uses the reserved xmlns namespace, which CreateAttribute
        /// requires for a namespace declaration.
        /// </summary>
        private static void AddI18NNamespaceToAllRootItems(XmlDocument xmlDoc, ImportExport action)
        {
            if (action == ImportExport.ExportLanguageResourcesOnly || action == ImportExport.ExportMetadataWithLanguageResources)
            {
                foreach (XmlNode item in xmlDoc.SelectNodes("//AML/Item"))
                {
                    var xmlns = xmlDoc.CreateAttribute("xmlns", "i18n", "http://www.w3.org/2000/xmlns/");
                    xmlns.Value = "http://www.aras.com/I18N";
                    item.Attributes.Append(xmlns);
                }
            }
        }
    }
}
