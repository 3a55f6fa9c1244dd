/*
 * A server connection built from URL, database and credentials that always uses the en-US locale.
 */
using Aras.IOM;

namespace Aras.Tools.SolutionUpgrade
{
	public class HttpConnectorExtension : HttpServerConnection
	{
		public HttpConnectorExtension(
			string innovatorServerUrl, string database, string userName, string password
		)
			: base(innovatorServerUrl, database, userName, password, "en-US", (string)null)
		{
		}
	}
}
