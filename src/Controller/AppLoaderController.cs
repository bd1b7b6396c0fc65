#region Using Directives
using System;
using BraroNor.Automotive.AppLoader.Model;
using BraroNor.Automotive.AppLoader.View;
using System.Windows.Forms;
#endregion

namespace BraroNor.Automotive.AppLoader.Controller
{
	/// <summary>
	/// Summary description for AppLoader.
	/// </summary>
	public class AppLoaderController
	{
		#region Instance Variables
		private AppLoaderModel	appLoaderModel;
		private int returnVal = 0;
		#endregion

		#region Main
		/// <summary>
		/// Windows Forms and MessageBox need a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			Model.Arguments appLoaderArgs = null;
			Model.Logger filelogger = null;
			
			// Get the command-line arguments.
			appLoaderArgs = new Model.Arguments(args);

			// The logger is created before any argument is checked so every later error is
			// recorded.
			filelogger = new Model.Logger(Model.Logger.GetNewLogFilename());
			filelogger.WriteLine( LogType.Info, "AppLoader started" );

			// Get the dbhost argument, default to "localhost".
			string dbhost = appLoaderArgs[ "dbhost" ];

			if( null == dbhost )
			{
				dbhost = "localhost";
				filelogger.WriteLine( LogType.Warning, "No database server specified using -dbhost parameter, defaulting to localhost" );
			}
			
			filelogger.WriteLine( LogType.Info, "dbhost = " + dbhost );

			// Determine whether AppLoader has been called in silent-mode
			// i.e. probably from the Applications Installer. 
			bool silent = false;
			// Switches are flags: only their presence counts, and any value given is ignored.
			if( null != appLoaderArgs[ "silent" ] )
			{
				silent = true;
			}

			filelogger.WriteLine( LogType.Info, "silent = " + ( ( silent ) ? "true (probably called from the installer)" : "false" ) );

			// Get the applid argument, which is required.
			string applid = appLoaderArgs[ "applid" ];
			
			if( null == applid )
			{
				string msg = "The applid must be specified using the -applid parameter";

				filelogger.WriteLine( LogType.Error, msg );

				// Warn the user unless running in silent-mode.
				if (!silent) MessageBox.Show( "Error: " + msg );

				// Exit code 1 means applid was missing. It is returned even in silent mode, where
				// only the log shows the reason.
				return( 1 );
			}
			
			filelogger.WriteLine( LogType.Info, "applid = " + applid );

			// Determine the poll interval
			string pollInterval = appLoaderArgs[ "poll" ];
			if( null == pollInterval )
			{
				// Default to polling every half an hour
				pollInterval = "1800";
			}
			
			// The poll value is logged as given and converted to seconds only when the controller
			// is built, so a non-numeric -poll raises FormatException after being logged.
			filelogger.WriteLine( LogType.Info, "poll = " + pollInterval );

			string viewname = appLoaderArgs[ "viewname" ];
			
			if( viewname == null )
			{
				// Use the default view.
				viewname = "database";
			}

			filelogger.WriteLine( LogType.Info, "viewname = " + viewname );

			// Determine whether to run the application when a patch is
			// applied.
			bool runApp = true;
			if( null != appLoaderArgs[ "norun" ] )
			{
				runApp = false;
			}

			// Logs the switch as given, which is the inverse of runApp.
			filelogger.WriteLine( LogType.Info, "norun = " + ( ( runApp ) ? "false" : "true" ) );
			 
			// Determine whether to display the data access management form.
			bool debug = false;
			if( null != appLoaderArgs[ "debug" ] )
			{
				debug = true;
			}

			filelogger.WriteLine( LogType.Info, "debug = " + ( ( debug ) ? "true" : "false" ) );

			// Set up the MVC for this object and start it processing.
			AppLoaderController appLoader = new AppLoaderController( debug, runApp, silent, dbhost, applid, Convert.ToInt32(pollInterval), viewname );

			// Application.Run blocks until the form closes, so this is read only after the chosen
			// mode ends. In the two GUI modes returnVal stays 0 unless it is changed through
			// ReturnVal.
			filelogger.WriteLine( LogType.Info, "AppLoader exited with return val = " + appLoader.returnVal );

			return( appLoader.returnVal );
		}


		#endregion

		/*
		 * Constructors.
		 */
		#region Constructor
		public AppLoaderController( bool debug, bool runApp, bool silent, string dbhost, string applId, int pollInterval, string viewname )
		{
			appLoaderModel = new AppLoaderModel( dbhost, applId, viewname, silent );

			appLoaderModel.DBPollInterval = pollInterval;
			appLoaderModel.RunApp = runApp;
			appLoaderModel.Silent = silent;


			// Debug mode takes precedence: with -debug the debug form is shown whatever -norun
			// says.
			if( debug )
			{
				appLoaderModel.Test = true;
				// Start the GUI for debug mode.
				AppLoaderView av = new AppLoaderView( this );
				// The model's change callback is wired before Application.Run so updates reach the
				// form from its first message loop.
				appLoaderModel.PushViewChanges = new AppLoaderModel.PushChangesToView( av.ProcessChangesFromModel );
				Application.Run( av );
			}
			else
			{
				if( runApp )
				{
					// Start the GUI for user mode.
					HiddenView hv = new HiddenView( this );
					// Same wiring as the debug view, but through the hidden form.
					appLoaderModel.PushViewChanges = new AppLoaderModel.PushChangesToView( hv.ProcessChangesFromModel );
					Application.Run( hv );
				}
				else
				{
					// Run as an application installer patch.
					returnVal = this.RunModel();
				}
			}
		}
		#endregion

		#region Public Methods
		public int RunModel()
		{
			return( appLoaderModel.RunModel() );
		}

		public int ReturnVal
		{
			
			get
			{
				return returnVal;
			}
			set
			{
				returnVal = value;
			}
		}
		#endregion

	}
}
