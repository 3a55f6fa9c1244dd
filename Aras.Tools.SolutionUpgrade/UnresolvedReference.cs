using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// A node of the AML being imported that refers to an item not yet in the database. The fault
    /// code says which kind: 10000 a data_source to an ItemType, 10001 a related item, 10004 a
    /// data_source to a list or sequence.
    /// </summary>
    public class UnresolvedReference
    {
        public XmlNode m_problem_node;
        public int m_faultcode;

        public UnresolvedReference(XmlNode problemNode, int faultcode)
        {
            m_problem_node = problemNode;
            m_faultcode = faultcode;
        }
    }
}
