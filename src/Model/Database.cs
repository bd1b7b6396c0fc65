#region Using Directives
using System;
using System.Data;
using System.Data.Odbc;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// An ODBC connection to one database of the application's database server.
	/// </summary>
	public class Database : IDisposable
	{
		#region Instance Variables
		private OdbcConnection connection;
		#endregion

		#region Constructor
		public Database( string connectString )
		{
			connection = new OdbcConnection( connectString );
			try
			{
				connection.Open();
			}
			catch( OdbcException e )
			{
				connection.Dispose();
				throw new OpenDBTransactionException( e.Message );
			}
		}
		#endregion

		#region Public Methods
		public IDataReader Query( string sql )
		{
			try
			{
				return( new OdbcCommand( sql, connection ).ExecuteReader() );
			}
			catch( OdbcException e )
			{
				throw new DBQueryException( e.Message );
			}
		}

		/// <summary>
		/// Runs a statement and returns the number of rows it affected.
		/// </summary>
		public int NonQuery( string sql )
		{
			try
			{
				return( new OdbcCommand( sql, connection ).ExecuteNonQuery() );
			}
			catch( OdbcException e )
			{
				throw new DBQueryException( e.Message );
			}
		}

		public void Dispose()
		{
			connection.Dispose();
		}
		#endregion
	}
}
