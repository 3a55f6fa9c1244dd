/*
 * Declares the server calls and XML rewrites that exporting and importing single items need,
 * without login, package caches or release records. CItemHelper implements it, so its members
 * throw CItemException on server faults, and GetItemType returns null for an unknown type.
 */
using System.Collections;
using System.Xml;
using Aras.IOM;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// What the export and import of single items ask of the server connection.
    /// </summary>
    public interface ICItemHelper
    {
        string Folder { get; set; }
        Innovator Inn { get; }
        ArasVersion InnovatorVersion { get; }

        XmlDocument applyAML(string aml);
        Item applySQL(string sql);
        XmlAttribute createAttr(string name, string value, XmlDocument doc);
        bool IsVersionable(string itemTypeName);
        string GetCurrentIdOfVersion(string id, string itemTypeName);
        XmlDocument GetItemType(string itemTypeName);
        int getDepencyLevel(string itemTypeId, int level);
        bool ExistRelItemInCurVer(string relationshipType, string sourceId, string relatedId);
        void SetItemIdToLastGeneration(XmlElement item);
        void Unlock(string id, string itemTypeName);

        /// <summary>
        /// These rewrites change the item's XML in place and return nothing; some of them query the
        /// server for types and packages.
        /// </summary>
        void processIndependentRelatedItems(XmlDocument itemDocument);
        void ProcessPropertiesOfTypeItem(XmlElement item);
        void ReplaceReferencesToPolyLists(XmlDocument itemDocument);
        void RemoveReferencesToAnotherPackages(ExportItem item, XmlDocument itemDocument, string packageName, Hashtable removedRefs);
        void RemoveNamespaceNodes(XmlDocument itemDocument);
        void RemoveEmptyRelationships(XmlDocument itemDocument);
    }
}
