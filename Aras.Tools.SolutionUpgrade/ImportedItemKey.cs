/*
 * Names an imported item by its type together with an id, a name or a where clause.
 */
namespace Aras.Tools.SolutionUpgrade
{
    internal class ImportedItemKey
    {
        internal string ItemType { get; set; }

        internal string ItemId { get; set; }

        internal string Name { get; set; }

        internal string WhereClause { get; set; }

        /// <summary>
        /// Each Has flag is false for both null and empty strings.
        /// </summary>
        internal bool HasItemId => !string.IsNullOrEmpty(this.ItemId);

        internal bool HasName => !string.IsNullOrEmpty(this.Name);

        internal bool HasWhereClause => !string.IsNullOrEmpty(this.WhereClause);
    }
}
