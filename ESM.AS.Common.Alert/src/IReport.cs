namespace ESM.AS.Common.Alert
{
	/// <summary>
	/// This interface is used for report target to be polymorphic in reporting different types of alert.
	/// i.e.) Event Log, WMI, SNMP, etc.
	/// </summary>
	internal interface IReport
	{
		/// <summary>
		/// Reporting alert.
		/// </summary>
		/// <returns>True if successful, otherwise false.</returns>
		bool Report();
	}
}
