/*
 * Keeps string settings in memory, loaded once from a key=value file in the current working folder
 * and written back whole on Save. GetManager creates one shared instance on its first call, and
 * that instance's constructor reads the file; GetValue, AddValue and Remove touch only memory
 * until Save.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// Settings kept from run to run as key=value lines in AppLoader.settings in the
	/// working folder.
	/// </summary>
	public class AppSettingsManager
	{
		#region Instance Variables
		private const string SettingsFilename = "AppLoader.settings";
		private static AppSettingsManager manager = null;

		private Dictionary<string, string> values = new Dictionary<string, string>();
		#endregion

		#region Constructor
		private AppSettingsManager()
		{
			if( File.Exists( SettingsFilename ) )
			{
				foreach( string line in File.ReadAllLines( SettingsFilename ) )
				{
					// Splits at the first '=', so a=b=c gives key a and value b=c; lines with no
					// '=' or with '=' first are skipped, and a repeated key keeps its last value.
					int split = line.IndexOf( '=' );
					if( split > 0 )
					{
						values[ line.Substring( 0, split ) ] = line.Substring( split + 1 );
					}
				}
			}
		}
		#endregion

		#region Public Methods
		public static AppSettingsManager GetManager()
		{
			if( null == manager )
			{
				manager = new AppSettingsManager();
			}
			return( manager );
		}

		public string GetValue( string key )
		{
			string value;
			return( values.TryGetValue( key, out value ) ? value : null );
		}

		public void AddValue( string key, string value )
		{
			values[ key ] = value;
		}

		public void Remove( string key )
		{
			values.Remove( key );
		}

		public void Save()
		{
			List<string> lines = new List<string>();
			foreach( KeyValuePair<string, string> pair in values )
			{
				lines.Add( pair.Key + "=" + pair.Value );
			}
			File.WriteAllLines( SettingsFilename, lines.ToArray() );
		}
		#endregion
	}
}
