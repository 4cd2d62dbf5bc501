using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ESM.AS.Common.TraceLog
{
	/// <summary>
	/// Trace log file shared by every module of the agent.
	/// A line is written when its level is at most the configured level; past the maximum size the
	/// file rotates to "name.1" … and the given number of generations is kept.
	/// </summary>
	public class TraceLog
	{
		/// <summary>Level of error messages.</summary>
		public const int Error = 1;
		/// <summary>Level of warning messages.</summary>
		public const int Warning = 2;
		/// <summary>Level of information messages.</summary>
		public const int Information = 3;
		/// <summary>Level of debug messages.</summary>
		public const int Debug = 4;
		/// <summary>Level of trace messages.</summary>
		public const int Trace = 5;

		/// <summary>
		/// One lock per log file: many instances on many threads write the same file.
		/// </summary>
		private static readonly Dictionary<string, object> fileLocks = new Dictionary<string, object>();

		private readonly string filePath;
		private readonly int logLevel;
		private readonly uint maxLogSize;
		private readonly int generation;
		private readonly object fileLock;

		/// <summary>
		/// Creates a trace log on the file; environment variables in the path are expanded and
		/// its folder is created.
		/// </summary>
		/// <param name="filePath">Log file path, may hold %EsmDir% and backslashes</param>
		/// <param name="logLevel">Highest level written</param>
		/// <param name="maxLogSize">Size in bytes at which the file rotates</param>
		/// <param name="generation">Number of files kept</param>
		public TraceLog(string filePath, int logLevel, uint maxLogSize, int generation)
		{
			string path = Environment.ExpandEnvironmentVariables(filePath);
			if (Path.DirectorySeparatorChar == '/')
			{
				path = path.Replace('\\', '/');
				while (path.Contains("//"))
				{
					path = path.Replace("//", "/");
				}
			}
			this.filePath = Path.GetFullPath(path);
			this.logLevel = logLevel;
			this.maxLogSize = maxLogSize;
			this.generation = generation;
			lock (fileLocks)
			{
				if (!fileLocks.TryGetValue(this.filePath, out this.fileLock))
				{
					this.fileLock = new object();
					fileLocks.Add(this.filePath, this.fileLock);
				}
			}
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(this.filePath));
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>
		/// Writes the message as it is.
		/// </summary>
		/// <param name="level">Level of the message</param>
		/// <param name="message">Message text</param>
		/// <returns>false when the file could not be written</returns>
		public bool OutputLog(int level, string message)
		{
			if (level > this.logLevel)
			{
				return true;
			}
			string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss.fff} [{1}:{2}] {3} {4}{5}",
				DateTime.Now, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, LevelName(level), message, Environment.NewLine);
			byte[] data = Encoding.UTF8.GetBytes(line);
			lock (this.fileLock)
			{
				try
				{
					FileInfo info = new FileInfo(this.filePath);
					if (info.Exists && info.Length + data.Length > this.maxLogSize)
					{
						this.Rotate();
					}
					using (FileStream stream = new FileStream(this.filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
					{
						stream.Write(data, 0, data.Length);
					}
					return true;
				}
				catch (IOException)
				{
					return false;
				}
				catch (UnauthorizedAccessException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Formats the message with its arguments and writes it.
		/// </summary>
		/// <param name="level">Level of the message</param>
		/// <param name="format">Composite format string</param>
		/// <param name="args">Values to format</param>
		/// <returns>false when the file could not be written</returns>
		public bool OutputLog(int level, string format, params object[] args)
		{
			if (level > this.logLevel)
			{
				return true;
			}
			return this.OutputLog(level, string.Format(CultureInfo.InvariantCulture, format, args));
		}

		/// <summary>
		/// Shifts "name" to "name.1", "name.1" to "name.2" …, dropping the oldest generation.
		/// </summary>
		private void Rotate()
		{
			for (int i = this.generation - 1; i >= 1; i--)
			{
				string older = this.filePath + "." + i;
				string newer = (i == 1) ? this.filePath : this.filePath + "." + (i - 1);
				File.Delete(older);
				if (File.Exists(newer))
				{
					File.Move(newer, older);
				}
			}
			File.Delete(this.filePath);
		}

		private static string LevelName(int level)
		{
			switch (level)
			{
				case Error: return "ERROR";
				case Warning: return "WARN ";
				case Information: return "INFO ";
				case Debug: return "DEBUG";
				default: return "TRACE";
			}
		}
	}
}
