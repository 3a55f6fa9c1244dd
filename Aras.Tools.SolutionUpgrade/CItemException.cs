/*
 * Carries a fault as a code, a short string and a detail text; the detail is also the exception
 * message. Every constructor sets bInnError, and only the one that takes an error Item fills data,
 * with that item's DOM.
 */
using System;
using System.Xml;
using Aras.IOM;

namespace Aras.Tools.SolutionUpgrade
{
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
            bInnError = true;
            faultstring = fstring;
            faultdetail = fdetail;
            faultcode = fcode;
        }

        public CItemException(int fcode, string fstring, string fdetail) : this(fcode, fstring, fdetail, null)
        {
        }

        /// <summary>
        /// From an error item of the server; a code that is not a number reads as -1.
        /// </summary>
        public CItemException(Item errorItem) : this(-1, errorItem.getErrorString(), errorItem.getErrorDetail(), null)
        {
            // TryParse leaves 0 in faultcode when it fails, which is why the value is set again
            // afterwards.
            if (!int.TryParse(errorItem.getErrorCode(), out faultcode))
                faultcode = -1;
            data = errorItem.dom;
        }
    }
}
