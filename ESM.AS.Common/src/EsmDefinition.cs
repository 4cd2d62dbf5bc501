namespace ESM.AS.Common
{
	/// <summary>
	/// Definitions shared by the agent's modules.
	/// </summary>
	public static class EsmDefinition
	{
		/// <summary>Event source of ESMCommonService.</summary>
		public const string EventSourceMain = "ESMCommonService";
	}
}
