#region Using Directives
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using BraroNor.Automotive.AppLoader.Controller;
using BraroNor.Automotive.AppLoader.Model;
#endregion

namespace BraroNor.Automotive.AppLoader.View
{
	/// <summary>
	/// The form of user mode. It shows nothing: it runs the model when it loads and keeps
	/// the message loop going, for the database polling, until the started application ends.
	/// </summary>
	public class HiddenView : Form
	{
		#region Instance Variables
		private AppLoaderController controller;
		private Process appProcess = null;
		private Timer exitTimer;
		#endregion

		#region Constructor
		public HiddenView( AppLoaderController controller )
		{
			this.controller = controller;

			this.FormBorderStyle = FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.Location = new Point( -32000, -32000 );
			this.Size = new Size( 1, 1 );
			this.Opacity = 0;

			this.exitTimer = new Timer();
			this.exitTimer.Interval = 500;
			this.exitTimer.Tick += new EventHandler( CheckAppExited );
			this.Load += new EventHandler( HiddenView_Load );
		}
		#endregion

		#region Public Methods
		public void ProcessChangesFromModel( ModelViewState alViewState )
		{
			// Looked at from this thread on a timer, so an application that has already
			// ended is noticed as well.
			appProcess = alViewState.AppProcess;
			exitTimer.Start();
		}
		#endregion

		#region Private Methods
		private void HiddenView_Load( object sender, EventArgs e )
		{
			controller.ReturnVal = controller.RunModel();
			if( controller.ReturnVal != 0 )
			{
				this.Close();
			}
		}

		private void CheckAppExited( object sender, EventArgs e )
		{
			// Tried again on every tick: a message box of the polling keeps the form open.
			if( appProcess.HasExited )
			{
				this.Close();
			}
		}
		#endregion
	}
}
