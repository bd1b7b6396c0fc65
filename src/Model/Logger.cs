#region Using Directives
using System;
using System.Diagnostics;
using System.IO;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	public enum LogType
	{
		Info,
		Warning,
		Error
	}

	/// <summary>
	/// Appends timed lines to a log file. All loggers of one run share the file that
	/// GetNewLogFilename names, and write to it one line at a time.
	/// </summary>
	public class Logger
	{
		#region Instance Variables
		private static readonly object fileLock = new object();
		private static string runLogFilename = null;
		private string filename;
		#endregion

		#region Constructor
		public Logger( string filename )
		{
			this.filename = Path.GetFullPath( filename );
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// The log file of this run, named on the first call from the time and process id.
		/// </summary>
		public static string GetNewLogFilename()
		{
			lock( fileLock )
			{
				if( null == runLogFilename )
				{
					runLogFilename = "AppLoader_" + DateTime.Now.ToString( "yyyyMMdd_HHmmss" ) + "_" + Process.GetCurrentProcess().Id + ".log";
				}
				return( runLogFilename );
			}
		}

		public void WriteLine( LogType type, string message )
		{
			lock( fileLock )
			{
				File.AppendAllText( filename, DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) + " " + type + ": " + message + Environment.NewLine );
			}
		}
		#endregion
	}
}
