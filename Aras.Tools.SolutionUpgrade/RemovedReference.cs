/*
 * Records a removed reference as a from value, a to value and a reason value; Reason turns the
 * reason value into a fixed explanation.
 */
namespace Aras.Tools.SolutionUpgrade
{
    public class RemovedReference
    {
        private const string TypeReason = "The item contains a reference to an item of type that belongs to an unknown package (i.e. neither a core package nor a package that the package depends on)";
        private const string ItemReason = "The item contains a reference to an item that belongs to an unknown package (i.e. neither a core package nor a package that the package depends on)";
        /// <summary>
        /// From and To return these as given; nothing here checks them.
        /// </summary>
        private string _from;
        private string _to;
        private RemovedRefReason _reason;

        public RemovedReference(string from, string to, RemovedRefReason reason)
        {
            _from = from;
            _to = to;
            _reason = reason;
        }

        public string From { get { return _from; } }
        public string To { get { return _to; } }

        public string Reason
        {
            get
            {
                // RRR_Type gives the type text and RRR_Item the item text; any other value of
                // RemovedRefReason gives Unknown.
                switch (_reason)
                {
                    case RemovedRefReason.RRR_Type:
                        return TypeReason;

                    case RemovedRefReason.RRR_Item:
                        return ItemReason;

                    default:
                        return "Unknown";
                }
            }
        }
    }
}
