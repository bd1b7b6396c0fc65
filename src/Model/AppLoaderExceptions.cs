#region Using Directives
using System;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// The port mapper could not be reached or gave no port range for the application.
	/// </summary>
	public class MapperFailedException : Exception
	{
		public MapperFailedException( string message ) : base( message ) { }
	}

	/// <summary>
	/// A database connection could not be opened.
	/// </summary>
	public class OpenDBTransactionException : Exception
	{
		public OpenDBTransactionException( string message ) : base( message ) { }
	}

	/// <summary>
	/// A database statement failed or gave no result.
	/// </summary>
	public class DBQueryException : Exception
	{
		public DBQueryException( string message ) : base( message ) { }
	}

	/// <summary>
	/// tbwin.ini has no [tbwin] section.
	/// </summary>
	public class CorruptTbwinException : Exception
	{
		public CorruptTbwinException( string message ) : base( message ) { }
	}
}
