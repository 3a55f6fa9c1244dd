using System;
using System.Xml;

namespace Aras.Tools.SolutionUpgrade
{
    /// <summary>
    /// Server or tool fault, carrying a code, a string and a detail. Elsewhere in the tool, code 0
    /// on a get means no item was found.
    /// </summary>
    public class CItemException: Exception
    {
        public int faultcode = -1;
        public string faultstring = string.Empty;
        public string faultdetail = string.Empty;
        public string faultAMLError = string.Empty;
        public bool bInnError;
        public XmlNode data;

        public CItemException(int fcode, string fstring, string fdetail, Exception ex) :
            base(fdetail, ex)
        {
            // Always true for instances made through this constructor.
            bInnError = true;
            faultstring = fstring;
            faultdetail = fdetail;
            faultcode = fcode;
        }
    }
}
