/*
 * Asks the port-mapper for the application's port range over TCP on port 2099 of the database
 * host. It writes the application id as one line and reads one reply line, which it parses as
 * "from:to". A failed connection or read becomes a MapperFailedException, and so does any reply
 * that is not exactly two integers.
 */
#region Using Directives
using System;
using System.IO;
using System.Net.Sockets;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// Asks the port-mapper service on the database host for the application's port range.
	/// </summary>
	public class Mapper
	{
		#region Instance Variables
		public const int MapperPort = 2099;

		private string applId;
		private string dbhost;
		#endregion

		#region Constructor
		public Mapper( string applId, string dbhost )
		{
			this.applId = applId;
			this.dbhost = dbhost;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Sends the applId on a line and reads back one line "from:to".
		/// </summary>
		public void GetPorts( out int from, out int to )
		{
			string answer;
			try
			{
				using( TcpClient client = new TcpClient( dbhost, MapperPort ) )
				{
					NetworkStream stream = client.GetStream();
					StreamWriter writer = new StreamWriter( stream );
					writer.Write( applId + "\n" );
					writer.Flush();
					// Only the first reply line is read, and it is read before the using block
					// disposes the client.
					answer = new StreamReader( stream ).ReadLine();
				}
			}
			catch( Exception e ) when ( e is SocketException || e is IOException )
			{
				throw new MapperFailedException( "The mapper on " + dbhost + ":" + MapperPort + " could not be reached: " + e.Message );
			}

			// A closed connection reads a null line, which becomes an empty array and fails the
			// length check. For example, "5000:5010" gives from 5000 and to 5010, while
			// "5000:5010:1" has three parts and is rejected.
			string[] ports = ( null == answer ) ? new string[ 0 ] : answer.Trim().Split( ':' );
			if( ports.Length != 2 || !Int32.TryParse( ports[ 0 ], out from ) || !Int32.TryParse( ports[ 1 ], out to ) )
			{
				throw new MapperFailedException( "The mapper on " + dbhost + " gave no port range for " + applId + ": " + answer );
			}
		}
		#endregion
	}
}
