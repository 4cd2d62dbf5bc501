using System;
using System.IO;

namespace ESM.AS.Common.EsmUtil
{
	/// <summary>
	/// Folder helpers of the agent.
	/// </summary>
	public static class EsmDirectory
	{
		/// <summary>
		/// The Windows system folder; where the platform has none, the folder of the running
		/// assemblies, where the native libraries of the agent lie.
		/// </summary>
		/// <param name="x86">true for the folder of 32-bit system libraries</param>
		/// <returns>Folder path</returns>
		public static string GetSystemFolderPath(bool x86)
		{
			string path = Environment.GetFolderPath(x86 ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System);
			if (string.IsNullOrEmpty(path))
			{
				path = Path.GetDirectoryName(typeof(EsmDirectory).Assembly.Location);
			}
			return path;
		}
	}
}
