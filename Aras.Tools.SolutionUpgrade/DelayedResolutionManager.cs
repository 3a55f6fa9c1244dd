/*
 * Postpones the parts of an import AML whose references cannot be resolved yet.
 * processForDelayedResolution copies each offending fragment into a standalone edit request kept
 * in m_delayedAMLs, then alters the original XML node so the rest of that AML can be applied.
 * ExecuteDelayedResolution, called later with a connection, logs and applies the queued requests
 * in the order they were queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    public class DelayedResolutionManager
    {
        private System.Collections.ArrayList m_delayedAMLs = new System.Collections.ArrayList();

        internal const string FakedDataSource = "00000000000000000000000000000000";
        /// <summary>
        /// Marker attribute on a related_id. A queued AML that contains this text has its
        /// related_id replaced by the id of the current version before it is applied.
        /// </summary>
        public const string FIND_LATEST_GEN_ATTR = "__find_latest_generation_";

        public void processForDelayedResolution(System.Collections.ICollection unresolved_refs, System.IO.StreamWriter logWriter)
        {
            foreach (UnresolvedReference ur in unresolved_refs)
            {
                logWriter.WriteLine(
                        "WARNING: The following portion of the AML \n{0}\ncontains unresolved reference that will be tried to resolve at the end of the package import"
                        , ur.m_problem_node.OuterXml
                    );
                // Fault 10001 moves a relationship out into a queued edit, and 10000 and 10004
                // queue a property edit. Any other code is logged but not queued, and its node
                // stays unchanged.
                switch (ur.m_faultcode)
                {
                    case 10001:
                        this.processRelatedItem(ur.m_problem_node);
                        break;
                    case 10000:
                        ProcessUnresolvedNode(ur.m_problem_node);
                        break;
                    case 10004:
                        ProcessUnresolvedNode(ur.m_problem_node);
                        break;
                }
            }
        }

        public void ExecuteDelayedResolution(CItemHelper reqHelper, System.IO.StreamWriter logWriter)
        {
            string updatedAML;
            foreach (string aml in m_delayedAMLs)
            {
                updatedAML = null;
                // This is a plain substring test; when ReplaceRelatedIdOnLatestId finds nothing to
                // rewrite, it returns null and the AML is applied as queued.
                if (aml.IndexOf(FIND_LATEST_GEN_ATTR) != -1)
                {
                    updatedAML = ReplaceRelatedIdOnLatestId(reqHelper, aml);
                    if (updatedAML == null)
                    {
                        updatedAML = aml;
                    }
                }
                else
                {
                    updatedAML = aml;
                }
                logWriter.WriteLine("DELAYED RESOLUTION: applying AML {0}", updatedAML);
                reqHelper.applyAML(updatedAML);
            }
        }
        /// <summary>
        /// Examines only the first related_id at /AML/Item/Relationships/Item. If it carries the
        /// marker, the marker is removed and its text is swapped for GetCurrentIdOfVersion of that
        /// id and its type attribute; otherwise null is returned.
        /// </summary>
        private string ReplaceRelatedIdOnLatestId(CItemHelper reqHelper, string aml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(aml);
            XmlNode xn = doc.SelectSingleNode("/AML/Item/Relationships/Item/related_id");
            if (xn == null || xn.Attributes[FIND_LATEST_GEN_ATTR] == null)
            {
                return null;
            }
            xn.Attributes.RemoveNamedItem(FIND_LATEST_GEN_ATTR);
            string id = xn.InnerText;
            string itemtype = xn.Attributes["type"].Value;
            xn.InnerText = reqHelper.GetCurrentIdOfVersion(id, itemtype);
            return doc.OuterXml;
        }

        /// <summary>
        /// node's parent, held in relatedItemId, is the element that moves. It gets action='add',
        /// is serialized into an edit of the item two levels above it, is queued, and is then
        /// removed from the original document. The edit targets the owner by where when the owner
        /// has a where attribute but no id, and by id otherwise.
        /// </summary>
        private void processRelatedItem(XmlNode node)
        {
            try
            {
                XmlNode relatedItemId = node.ParentNode;
                XmlNode ownerOfRelationships = relatedItemId.ParentNode.ParentNode;
                string aml = "<Item type='" + ownerOfRelationships.Attributes["type"].Value + "'";
                if (ownerOfRelationships.Attributes["id"] == null && ownerOfRelationships.Attributes["where"] != null)
                {
                    aml += " where='" + System.Security.SecurityElement.Escape(ownerOfRelationships.Attributes["where"].Value) + "'";
                }
                else
                {
                    aml += " id='" + ownerOfRelationships.Attributes["id"].Value + "'";
                }
                aml += " action='edit' doGetItem='0' version='0'><Relationships>";
                // The action is set before serializing so that the queued copy carries it, and the
                // element is removed only after the copy is taken.
                XmlAttribute attrAction = node.OwnerDocument.CreateAttribute("action");
                attrAction.Value = "add";
                relatedItemId.Attributes.SetNamedItem(attrAction);
                aml += relatedItemId.OuterXml;
                aml += "</Relationships></Item>";
                m_delayedAMLs.Add(aml);
                relatedItemId.ParentNode.RemoveChild(relatedItemId);
            }
            catch (Exception ex)
            {
                throw new Exception("Wrong format of the AML that contains tag " + node.OuterXml, ex);
            }
        }

        /// <summary>
        /// foreignPropNd's parent is a Property item, and the queued edit targets that Property
        /// under the item two levels above it. The edit re-sends the foreign element, and the
        /// original element's text is then overwritten with FakedDataSource.
        /// </summary>
        private void ProcessUnresolvedNode(XmlNode foreignPropNd)
        {
            try
            {
                XmlNode prpNd = foreignPropNd.ParentNode;
                XmlNode ownerItemNode = prpNd.ParentNode.ParentNode;
                String amlElement = foreignPropNd.OuterXml;

                // if list    <data_source type="List"><Item type="List" keyed_name="keyed_name" action="get"><id>22FA6DFA605F483AA8432863AEDE0778</id></Item></data_source>
                string dataType = prpNd.SelectSingleNode("data_type").InnerText;
                if (foreignPropNd.LocalName == "data_source")
                {
                    if (dataType == "list" || dataType == "filter list" || dataType == "color list" || dataType == "sequence" || dataType == "item")
                    {
                        // A bare id under data_source is wrapped in a typed get. E.g. data_type
                        // color list, keyed_name K and text X give <data_source type='List'><Item
                        // type='List' keyed_name='K' action='get'><id>X</id></Item></data_source>.
                        if (foreignPropNd.SelectSingleNode("Item") == null)
                        {
                            string keyedName = foreignPropNd.Attributes.GetNamedItem("keyed_name") != null
                                ? string.Format("keyed_name='{0}'", System.Security.SecurityElement.Escape(foreignPropNd.Attributes["keyed_name"].Value))
                                : string.Empty;
                            string datatypeItem = dataType.Contains("list")
                                                      ? "List"
                                                      : dataType == "sequence" ? "Sequence" : "ItemType";
                            amlElement = string.Format(
                                "<data_source type='{0}'><Item type='{0}' {1} action='get'><id>{2}</id></Item></data_source>",
                                datatypeItem, keyedName, foreignPropNd.InnerText);
                        }
                    }
                }

                string aml = "<Item type='" + ownerItemNode.Attributes["type"].Value + "' id='"
                    + ownerItemNode.Attributes["id"].Value
                    + "' action='edit' doGetItem='0'><Relationships><Item type='Property' id='"
                    + prpNd.Attributes["id"].Value + "' action='edit'>" + amlElement + "</Item></Relationships></Item>";
                m_delayedAMLs.Add(aml);
                // Setting InnerText also drops any child Item, so the original element keeps only
                // this text.
                foreignPropNd.InnerText = FakedDataSource;
            }
            catch (Exception ex)
            {
                throw new Exception("Wrong format of the AML that contains tag " + foreignPropNd.OuterXml, ex);
            }
        }
    }
}
