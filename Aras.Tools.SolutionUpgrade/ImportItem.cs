/*
 * Describes one importable item: its AML document, file path, root keyed name and (type, id) key.
 * It also holds lists of item keys to add and of referenced items gathered later. The
 * ExtendDependencyData overloads create each list on first use and append to it afterwards.
 * MergeWithImportItem copies another item's AML/Item nodes into this document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    public class ImportItem
    {
        public XmlDocument Aml { get; }

        public string FilePath { get; }

        public string RootKeyedName { get; }

        public (string type, string id) Key { get; }

        /// <summary>
        /// Null until the first ExtendDependencyData call, and the same holds for ReferencedItems.
        /// </summary>
        public IList<(string type, string id)> ItemsToAdd { get; private set; }

        public IList<ReferencedItem> ReferencedItems { get; private set; }

        public ImportItem((string type, string id) key, XmlDocument aml, string filePath, string rootKeyedName)
        {
            this.Aml = aml;
            this.FilePath = filePath;
            this.RootKeyedName = rootKeyedName;

            this.Key = key;
        }

        public void ExtendDependencyData(IEnumerable<(string type, string id)> itemsToAdd, IEnumerable<ReferencedItem> referencedItems)
        {
            this.ExtendDependencyData(itemsToAdd);
            this.ExtendDependencyData(referencedItems);
        }

        public void ExtendDependencyData((string type, string id) itemToAdd)
        {
            if (this.ItemsToAdd == null)
            {
                this.ItemsToAdd = new List<(string type, string id)>();
            }

            this.ItemsToAdd.Add(itemToAdd);
        }

        public void ExtendDependencyData(IEnumerable<(string type, string id)> itemsToAdd)
        {
            if (this.ItemsToAdd == null)
            {
                // The first call stores a new list copied from the sequence; later calls append
                // items one at a time, keeping duplicates.
                this.ItemsToAdd = itemsToAdd.ToList();
            }
            else
            {
                itemsToAdd.ToList().ForEach(this.ExtendDependencyData);
            }
        }

        public void ExtendDependencyData(IEnumerable<ReferencedItem> referencedItems)
        {
            if (this.ReferencedItems == null)
            {
                this.ReferencedItems = referencedItems.ToList();
            }
            else
            {
                referencedItems.ToList().ForEach(this.ExtendDependencyData);
            }
        }

        public void ExtendDependencyData(ReferencedItem referencedItem)
        {
            if (this.ReferencedItems == null)
            {
                this.ReferencedItems = new List<ReferencedItem>();
            }

            this.ReferencedItems.Add(referencedItem);
        }

        /// <summary>
        /// Does nothing if no referenced items were ever added; otherwise it removes one matching
        /// entry per given item, using ReferencedItem equality.
        /// </summary>
        public void RemoveReferencedItems(IEnumerable<ReferencedItem> referencedItems)
        {
            if (this.ReferencedItems == null)
            {
                return;
            }

            foreach (var item in referencedItems.ToList())
            {
                this.ReferencedItems.Remove(item);
            }
        }

        /// <summary>
        /// Added items go right after the last existing add, or before the first item when there is
        /// none, so adds stay ahead of other actions; every other action is appended at the end.
        /// Example: [add A, edit B] merged with [add C] gives [add A, add C, edit B].
        /// </summary>
        public void MergeWithImportItem(ImportItem importItem)
        {
            if (importItem == null)
            {
                throw new ArgumentNullException(nameof(importItem));
            }

            var addedItems = importItem.Aml.SelectNodes("AML/Item");
            foreach (XmlNode addedItem in addedItems)
            {
                var action = addedItem.Attributes["action"].Value;

                // Items are queried again on each pass, so nodes inserted earlier count as
                // existing.
                var items = this.Aml.SelectNodes("AML/Item");
                // The node is deep-imported because a node from another document can't be inserted
                // directly.
                var importedNode = this.Aml.ImportNode(addedItem, deep: true);

                // we should be able to change only one metadata item per AML file
                if (action == "add")
                {
                    var lastAddedItem = items.Cast<XmlNode>().LastOrDefault(n => n.Attributes["action"].Value == "add");
                    if (lastAddedItem != null)
                    {
                        this.Aml.DocumentElement.InsertAfter(importedNode, lastAddedItem);
                    }
                    else
                    {
                        this.Aml.DocumentElement.InsertBefore(importedNode, items[0]);
                    }
                }
                else
                {
                    var lastItem = items[items.Count - 1];
                    this.Aml.DocumentElement.InsertAfter(importedNode, lastItem);
                }
            }
        }
    }
}
