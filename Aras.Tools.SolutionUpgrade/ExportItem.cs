namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// This class represents a item of previously or currently exported
    /// </summary>
    public class ExportItem
    {
        /// <summary>
        /// keyed_name of the item
        /// </summary>
        public string keyedName;

        /// <summary>
        /// id of the item
        /// </summary>
        public string idName;

        /// <summary>
        /// Item's type
        /// </summary>
        public string typeName;

        /// <summary>
        /// Argument order is keyed name, id, type.
        /// </summary>
        public ExportItem(string keyedName, string idName, string typeName)
        {
            this.keyedName = keyedName;
            this.idName = idName;
            this.typeName = typeName;
        }

        /// <summary>
        /// Shows the keyed name, for use in lists.
        /// </summary>
        public override string ToString()
        {
            return keyedName;
        }
    }
}
