/*
 * Drives AppLoader from outside: each job starts the built assembly under mono in a fresh
 * temporary bin folder. It then checks the exit code, the files and settings left behind, and the
 * log. Rows reads and changes database rows over ODBC, and jobs that change them restore the old
 * values in finally blocks. Until polls for up to a minute while sending Escape and clicks through
 * xdotool, so runs that show windows can still be driven to an end.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BraroNor.Automotive.AppLoader.Controller;
using BraroNor.Automotive.AppLoader.Model;
using Xunit;
#endregion

// The jobs share the stand-in databases, and one of them switches the name view.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace BraroNor.Automotive.AppLoader.Tests
{
	public class ArgumentsTests
	{
		[Fact]
		public void NamesTakeTheirValueAndSwitchesAreSetWhereverTheyStand()
		{
			Arguments args = new Arguments( new string[] { "-norun", "-applid", "demo", "-silent", "ignored", "-debug" } );

			Assert.Equal( "demo", args[ "applid" ] );
			// silent takes "ignored" as its value because the next argument has no dash, so only
			// presence is checked; norun is followed by a name and debug comes last, so both read
			// "true".
			Assert.NotNull( args[ "norun" ] );
			Assert.NotNull( args[ "silent" ] );
			Assert.NotNull( args[ "debug" ] );
			Assert.Null( args[ "dbhost" ] );
		}
	}

	/// <summary>
	/// Each job run as its users run it: mono AppLoader.exe in an install's bin/, against the
	/// stand-ins of stubs/setup.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// The patch job expects only the service-names value to change, to 30000:30009, with the
		/// other sections and lines kept byte for byte.
		/// </summary>
		private const string Tbwin = "[general]\nLANGUAGE=en\n[tbwin]\nTRANSBASE_SERVICENAMES=2024:2024\nTBWIN_TRACE=0\n[printer]\nNAME=default\n";

		[Fact]
		public void WithoutApplidSilentRunExitsOneAndLogsWhy()
		{
			using( Install install = new Install( null ) )
			{
				Assert.Equal( 1, install.Run( "-silent" ) );
				Assert.Contains( "Error: The applid must be specified using the -applid parameter", install.Log() );
			}
		}

		[Fact]
		public void PatchModeFetchesMissingAndChangedFilesOnlyAndSetsThePorts()
		{
			using( Install install = new Install( Tbwin ) )
			{
				Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
				Assert.Equal( Tbwin.Replace( "2024:2024", "30000:30009" ), File.ReadAllText( install.Bin + "/tbwin.ini" ) );
				// Each row's object column holds the file's bytes, which must match what the run
				// wrote under Root.
				List<object[]> files = Rows( CurrentDatabase(), "select subdir, file_name, object from loader_files_v" );
				Assert.True( files.Count > 1 );
				foreach( object[] file in files )
				{
					Assert.Equal( (byte[]) file[ 2 ], File.ReadAllBytes( install.Root + "/" + file[ 0 ] + file[ 1 ] ) );
				}

				string changed = install.Root + "/" + files[ 1 ][ 0 ] + files[ 1 ][ 1 ];
				DateTime[] written = files.Select( f => File.GetLastWriteTimeUtc( install.Root + "/" + f[ 0 ] + f[ 1 ] ) ).ToArray();
				Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
				// A second run with nothing changed must leave every write time as it was, so
				// nothing was fetched again.
				Assert.Equal( written, files.Select( f => File.GetLastWriteTimeUtc( install.Root + "/" + f[ 0 ] + f[ 1 ] ) ).ToArray() );

				File.WriteAllText( changed, "changed" );
				Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
				// After one file is overwritten, a third run must bring back its stored bytes.
				Assert.Equal( (byte[]) files[ 1 ][ 2 ], File.ReadAllBytes( changed ) );
			}
		}

		[Fact]
		public void UserModeStartsTheCommandAndEndsWhenItEnds()
		{
			using( Install install = new Install( Tbwin ) )
			{
				// Splits at the first space into program and arguments; the arguments are what
				// demoapp writes to demoapp.args, and their first word is the seconds it sleeps.
				string[] command = ( (string) Rows( CurrentDatabase(), "select command from loader_exec_v" )[ 0 ][ 0 ] ).Split( new char[] { ' ' }, 2 );
				Stopwatch watch = Stopwatch.StartNew();

				Assert.Equal( 0, install.Run( "-applid", "demo", "-silent" ) );
				Assert.Equal( command[ 1 ], File.ReadAllText( install.Bin + "/demoapp.args" ).Trim() );
				// Exit 0 alone does not show that AppLoader waited; an elapsed time of at least
				// those seconds shows it ended only after demoapp did.
				Assert.True( watch.Elapsed.TotalSeconds >= Int32.Parse( command[ 1 ].Split( ' ' )[ 0 ] ) );
			}
		}

		[Fact]
		public void NewDatabaseIsRememberedAndStaleQlinkErrorsAreDeleted()
		{
			string before = CurrentDatabase();
			// Picks whichever of the two names is not current, so the second run always sees a
			// change.
			string after = ( before == "demo_20261201" ) ? "demo_20261215" : "demo_20261201";
			// Saved because the run is expected to empty qlink_error; finally puts these rows
			// back.
			List<object[]> errors = Rows( "demo_rw", "select resname, params from qlink_error" );
			try
			{
				using( Install install = new Install( Tbwin ) )
				{
					Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
					Rows( "demo_rw", "update database_name set name = ?", after );

					Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
					// The settings file lands in bin, the working folder, and must record the new
					// name as rodbName.
					Assert.Contains( "rodbName=" + after, File.ReadAllLines( install.Bin + "/AppLoader.settings" ) );
					Assert.Contains( "Info: A new online update has been detected", install.Log() );
					Assert.Empty( Rows( "demo_rw", "select * from qlink_error" ) );
				}
			}
			finally
			{
				Rows( "demo_rw", "update database_name set name = ?", before );
				Rows( "demo_rw", "delete from qlink_error" );
				foreach( object[] error in errors )
				{
					Rows( "demo_rw", "insert into qlink_error (resname, params) values (?, ?)", error );
				}
			}
		}

		[Fact]
		public void DebugModeShowsTheTimingsOfAnUpToDateInstall()
		{
			using( Install install = new Install( Tbwin ) )
			{
				// A silent patch run first brings the install up to date, so the debug run fetches
				// nothing.
				Assert.Equal( 0, install.Run( "-applid", "demo", "-norun", "-silent" ) );
				using( Process run = install.Start( "-applid", "demo", "-debug" ) )
				{
					try
					{
						// Run is clicked until the timings show; nothing was fetched, so P3 is 0.
						Assert.True( Until( () => XDoTool( "search", "--onlyvisible", "--name", "^P3 fetching files: 0[.,]000 s$" ),
						                    "search", "--onlyvisible", "--name", "^Run$", "mousemove", "--window", "%1", "5", "5", "click", "1" ) );
					}
					finally
					{
						// The debug form stays open after Run, so the process is killed, even when
						// the wait failed.
						run.Kill();
					}
				}
				Assert.DoesNotContain( "Error", install.Log() );
			}
		}

		[Fact]
		public void FileThatCannotBeWrittenBehindTheProgressDialogFailsTheRun()
		{
			string before = CurrentDatabase();
			try
			{
				Rows( "demo_rw", "update database_name set name = ?", "demo_20261215" );
				using( Install install = new Install( Tbwin ) )
				{
					List<object[]> files = Rows( "demo_20261215", "select subdir, file_name from loader_files_v" );
					Assert.True( files.Count > 10 );
					// A folder at the last file's path means that file cannot be written; the run
					// must end with 1 and log UnauthorizedAccessException.
					Directory.CreateDirectory( install.Root + "/" + files.Last()[ 0 ] + files.Last()[ 1 ] );
					using( Process run = install.Start( "-applid", "demo", "-norun" ) )
					{
						// With no -silent, Until's Escape presses close any message box the run
						// shows meanwhile.
						Assert.True( Until( () => run.HasExited ), "AppLoader did not end" );
						Assert.Equal( 1, run.ExitCode );
					}
					Assert.Contains( "Error: System.UnauthorizedAccessException", install.Log() );
				}
			}
			finally
			{
				Rows( "demo_rw", "update database_name set name = ?", before );
			}
		}

		[Fact]
		public void PollingGoesOnAfterACheckFails()
		{
			string before = CurrentDatabase();
			string command = (string) Rows( before, "select command from loader_exec_v" )[ 0 ][ 0 ];
			try
			{
				// demoapp is made to run for 8 seconds, long enough for checks to be logged while
				// it runs; finally restores the old command.
				Rows( before, "update loader_exec_v set command = ?", "demoapp.exe 8 " + before );
				using( Install install = new Install( Tbwin ) )
				using( Process run = install.Start( "-applid", "demo", "-silent", "-poll", "1" ) )
				{
					Assert.True( Until( () => install.Log().Contains( "Checking for new DB" ) ) );
					// A database that does not exist makes the next check fail, logged with
					// nosuch@localhost; the name is then restored so later checks can succeed.
					Rows( "demo_rw", "update database_name set name = ?", "nosuch" );
					Assert.True( Until( () => install.Log().Contains( "nosuch@localhost" ) || run.HasExited ) );
					Rows( "demo_rw", "update database_name set name = ?", before );
					Assert.True( Until( () => run.HasExited ), "AppLoader did not end" );

					Assert.Equal( 0, run.ExitCode );
					string log = install.Log();
					// Only log text from the last failure onward is searched, so a check found
					// there shows that polling went on after it.
					Assert.Contains( "Info: Checking for new DB", log.Substring( log.LastIndexOf( "nosuch@localhost" ) ) );
				}
			}
			finally
			{
				Rows( "demo_rw", "update database_name set name = ?", before );
				Rows( before, "update loader_exec_v set command = ?", command );
			}
		}

		/// <summary>
		/// Each row gives the tbwin.ini content (null for none), the applid, the viewname and text
		/// the log must contain.
		/// </summary>
		[Theory]
		[InlineData( null, "demo", "database", "tbwin.ini" )]
		[InlineData( "[general]\nLANGUAGE=en\n", "demo", "database", "Error: tbwin.ini is corrupt" )]
		[InlineData( Tbwin, "nobody", "database", "gave no port range for nobody" )]
		[InlineData( Tbwin, "other", "database", "Can't open lib 'other'" )]
		[InlineData( Tbwin, "demo", "nosuch", "nosuch_name_v" )]
		public void EachErrorIsLoggedAndExitsOne( string tbwin, string applid, string viewname, string logged )
		{
			using( Install install = new Install( tbwin ) )
			{
				Assert.Equal( 1, install.Run( "-applid", applid, "-viewname", viewname, "-norun", "-silent" ) );
				string log = install.Log();
				Assert.Contains( logged, log );
				// Only the catch-all for unforeseen faults logs an exception's type and trace.
				Assert.DoesNotContain( "Exception", log );
			}
		}

		private static string CurrentDatabase()
		{
			// The name the run reads as current, through database_name_v; jobs change it by
			// updating database_name.
			return( (string) Rows( "demo_rw", "select name from database_name_v" )[ 0 ][ 0 ] );
		}

		/// <summary>
		/// Waits up to a minute for done, pressing Escape on the message boxes meanwhile, and
		/// then the xdotool commands of press.
		/// </summary>
		private static bool Until( Func<bool> done, params string[] press )
		{
			Stopwatch watch = Stopwatch.StartNew();
			// done is tested before any key is sent, so a condition that is already true returns
			// at once; after 60 seconds the result is false.
			while( !done() )
			{
				if( watch.Elapsed.TotalSeconds > 60 )
				{
					return( false );
				}
				// Escape goes first in the same xdotool call, followed by the press commands; the
				// result of the call is ignored.
				XDoTool( new string[] { "key", "Escape" }.Concat( press ).ToArray() );
				Thread.Sleep( 500 );
			}
			return( true );
		}

		/// <summary>
		/// Runs xdotool on the tests' display; false when it fails or finds no window.
		/// </summary>
		private static bool XDoTool( params string[] args )
		{
			// Each argument is quoted so that patterns with spaces or anchors reach xdotool whole.
			ProcessStartInfo start = new ProcessStartInfo( "xdotool", String.Join( " ", args.Select( arg => "\"" + arg + "\"" ) ) );
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using( Process process = Process.Start( start ) )
			{
				process.StandardOutput.ReadToEnd();
				process.StandardError.ReadToEnd();
				process.WaitForExit();
				// Output is read and dropped; search exits nonzero when no window matches, which
				// is what makes this false.
				return( 0 == process.ExitCode );
			}
		}

		/// <summary>
		/// Runs a statement on a stand-in database, as user demo, and returns its rows.
		/// </summary>
		private static List<object[]> Rows( string database, string sql, params object[] values )
		{
			using( OdbcConnection connection = new OdbcConnection( "DRIVER={demo};DATABASE=" + database + "@localhost;UID=demo;PWD=demo;" ) )
			{
				connection.Open();
				OdbcCommand command = new OdbcCommand( sql, connection );
				foreach( object value in values )
				{
					// ODBC parameters are positional: each value binds to the next ? in order,
					// whatever name is given.
					command.Parameters.AddWithValue( "?", value );
				}
				List<object[]> rows = new List<object[]>();
				using( OdbcDataReader reader = command.ExecuteReader() )
				{
					while( reader.Read() )
					{
						object[] row = new object[ reader.FieldCount ];
						reader.GetValues( row );
						rows.Add( row );
					}
				}
				return( rows );
			}
		}

		/// <summary>
		/// A fresh install folder: Root, and Bin beneath it holding tbwin.ini unless null.
		/// </summary>
		private class Install : IDisposable
		{
			public readonly string Root = Path.Combine( Path.GetTempPath(), "apploader-test-" + Guid.NewGuid().ToString( "N" ) );
			public readonly string Bin;

			public Install( string tbwin )
			{
				Bin = Root + "/bin";
				Directory.CreateDirectory( Bin );
				if( null != tbwin )
				{
					File.WriteAllText( Bin + "/tbwin.ini", tbwin );
				}
			}

			public int Run( params string[] args )
			{
				using( Process process = Start( args ) )
				{
					Assert.True( process.WaitForExit( 60000 ), "AppLoader did not end" );
					return( process.ExitCode );
				}
			}

			public Process Start( params string[] args )
			{
				// Arguments are joined with spaces and not quoted, so none may hold a space; bin,
				// the working folder, is where the run keeps its settings and logs.
				ProcessStartInfo start = new ProcessStartInfo( "mono", "\"" + typeof( AppLoaderController ).Assembly.Location + "\" " + String.Join( " ", args ) );
				start.WorkingDirectory = Bin;
				start.UseShellExecute = false;
				return( Process.Start( start ) );
			}

			/// <summary>
			/// The log files of every run so far.
			/// </summary>
			public string Log()
			{
				// Every run writes its own AppLoader_*.log; all are joined in the order GetFiles
				// returns, so checks only test whether text is contained.
				return( String.Concat( Directory.GetFiles( Bin, "AppLoader_*.log" ).Select( File.ReadAllText ) ) );
			}

			public void Dispose()
			{
				Directory.Delete( Root, true );
			}
		}
	}
}
