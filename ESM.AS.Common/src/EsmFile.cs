using System.IO;

namespace ESM.AS.Common.EsmUtil
{
	/// <summary>
	/// File helpers of the agent.
	/// </summary>
	public static class EsmFile
	{
		/// <summary>
		/// Tells whether the file exists in the folder.
		/// </summary>
		/// <param name="directory">Folder</param>
		/// <param name="fileName">File name</param>
		/// <param name="log">Trace log of the caller</param>
		/// <returns>true when the file exists</returns>
		public static bool FileExists(string directory, string fileName, TraceLog.TraceLog log)
		{
			string path = Path.Combine(directory, fileName);
			bool exists = File.Exists(path);
			log.OutputLog(TraceLog.TraceLog.Debug, "FileExists {0}: {1}", path, exists);
			return exists;
		}
	}
}
