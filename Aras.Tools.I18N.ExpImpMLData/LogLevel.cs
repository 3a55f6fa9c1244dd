namespace Aras.Tools.I18N.ExpImpMLData
{
	/// <summary>
	/// Logging
	/// </summary>
	public enum LogLevel { 
		/// <summary>
		/// These levels are passed to LogManager.Log together with each message.
		/// </summary>
		High		= 0, 
		Medium		= 1, 
		Low			= 2
	}
}
