#region Using Directives
using System;
using System.Collections.Generic;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// The command-line arguments: -name value pairs and bare -switches.
	/// </summary>
	public class Arguments
	{
		#region Instance Variables
		private Dictionary<string, string> parameters = new Dictionary<string, string>();
		#endregion

		#region Constructor
		public Arguments( string[] args )
		{
			for( int i = 0; i < args.Length; i++ )
			{
				if( !args[ i ].StartsWith( "-" ) )
				{
					continue;
				}

				string name = args[ i ].Substring( 1 );

				// A name followed by another name, or by nothing, is a switch.
				if( i + 1 < args.Length && !args[ i + 1 ].StartsWith( "-" ) )
				{
					parameters[ name ] = args[ ++i ];
				}
				else
				{
					parameters[ name ] = "true";
				}
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// The value given after -name, "true" for a bare switch, null when absent.
		/// </summary>
		public string this[ string name ]
		{
			get
			{
				string value;
				return( parameters.TryGetValue( name, out value ) ? value : null );
			}
		}
		#endregion
	}
}
