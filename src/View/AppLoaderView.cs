/*
 * Builds a small form in code with one Run button and four timing labels. A click calls the
 * controller's RunModel and stores its result in ReturnVal. ProcessChangesFromModel, when given a
 * ModelViewState, rewrites each label with its name and seconds.
 */
#region Using Directives
using System;
using System.Drawing;
using System.Windows.Forms;
using BraroNor.Automotive.AppLoader.Controller;
using BraroNor.Automotive.AppLoader.Model;
#endregion

namespace BraroNor.Automotive.AppLoader.View
{
	/// <summary>
	/// The debug form: runs the model in test mode and shows how long each step took.
	/// </summary>
	public class AppLoaderView : Form
	{
		#region Instance Variables
		private AppLoaderController controller;
		private Button btnRun;
		private Label[] lblTimings = new Label[ 4 ];
		/// <summary>
		/// Index i names both label i and timing i, so this order must match P1 to P4 in
		/// ProcessChangesFromModel.
		/// </summary>
		private string[] timingNames = { "P1 ports", "P2 database, online update and tree", "P3 fetching files", "P4 CRC list" };
		#endregion

		#region Constructor
		public AppLoaderView( AppLoaderController controller )
		{
			this.controller = controller;

			this.btnRun = new Button();
			this.btnRun.Location = new Point( 12, 12 );
			this.btnRun.Size = new Size( 72, 23 );
			this.btnRun.Text = "Run";
			this.btnRun.Click += new EventHandler( btnRun_Click );
			this.Controls.Add( this.btnRun );

			for( int i = 0; i < lblTimings.Length; i++ )
			{
				lblTimings[ i ] = new Label();
				// Labels sit 24 pixels apart from y 48, so the last one starts at 120 and ends at
				// 140, inside the 150-high client area.
				lblTimings[ i ].Location = new Point( 12, 48 + i * 24 );
				lblTimings[ i ].Size = new Size( 360, 20 );
				lblTimings[ i ].Text = timingNames[ i ] + ":";
				this.Controls.Add( lblTimings[ i ] );
			}

			this.ClientSize = new Size( 384, 150 );
			this.Text = "AppLoader (debug)";
		}
		#endregion

		#region Public Methods
		public void ProcessChangesFromModel( ModelViewState alViewState )
		{
			double[] timings = { alViewState.P1, alViewState.P2, alViewState.P3, alViewState.P4 };
			for( int i = 0; i < lblTimings.Length; i++ )
			{
				// F3 keeps three decimals in the current culture, so 0.1234 shows as 0.123.
				lblTimings[ i ].Text = timingNames[ i ] + ": " + timings[ i ].ToString( "F3" ) + " s";
			}
		}
		#endregion

		#region Private Methods
		private void btnRun_Click( object sender, EventArgs e )
		{
			controller.ReturnVal = controller.RunModel();
		}
		#endregion
	}
}
