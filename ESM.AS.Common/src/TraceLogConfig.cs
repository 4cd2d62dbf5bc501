using Microsoft.Win32;

namespace ESM.AS.Common.EsmUtil
{
	/// <summary>
	/// Trace log settings of one module, read from HKLM\SOFTWARE\CALTETIX\ESMAgent\Log\&lt;name&gt;
	/// (FilePath, LogLevel, MaxLogSize, Generation).
	/// </summary>
	public class TraceLogConfig
	{
		private const string LOG_KEY_PATH = @"SOFTWARE\CALTETIX\ESMAgent\Log\";
		/// <summary>Held while a Log key is open: Mono's registry loses values when threads share a key.</summary>
		private static readonly object registryLock = new object();

		/// <summary>true when all four values are there and usable.</summary>
		public bool IsValid { get; private set; }
		/// <summary>Log file path.</summary>
		public string FilePath { get; private set; }
		/// <summary>Highest level written.</summary>
		public int LogLevel { get; private set; }
		/// <summary>Size in bytes at which the file rotates.</summary>
		public uint MaxLogSize { get; private set; }
		/// <summary>Number of files kept.</summary>
		public int Generation { get; private set; }

		/// <summary>
		/// Reads the settings of the named log. Throws only what the registry access throws.
		/// </summary>
		/// <param name="name">Module name, the subkey under Log</param>
		public TraceLogConfig(string name)
		{
			lock (registryLock)
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LOG_KEY_PATH + name, false))
			{
				if (key == null)
				{
					return;
				}
				object path = key.GetValue("FilePath");
				object level = key.GetValue("LogLevel");
				object size = key.GetValue("MaxLogSize");
				object gen = key.GetValue("Generation");
				if (!(path is string) || !(level is int) || !(size is int) || !(gen is int))
				{
					return;
				}
				this.FilePath = (string)path;
				this.LogLevel = (int)level;
				this.MaxLogSize = unchecked((uint)(int)size);
				this.Generation = (int)gen;
				this.IsValid = this.FilePath.Length > 0 && this.LogLevel >= 0 && this.MaxLogSize > 0 && this.Generation >= 1;
			}
		}
	}
}
