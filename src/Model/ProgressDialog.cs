/*
 * Builds a fixed-border dialog in code, with a message label and a hidden Cancel button. Once the
 * dialog loads, a 100 ms WinForms timer checks evDoneWorking on the UI thread. When the worker
 * sets the event, the timer sets DialogResult to OK, which closes a modally shown form.
 */
#region Using Directives
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// A modal dialog shown while files are fetched on another thread. It closes with
	/// DialogResult.OK once evDoneWorking is set, or with DialogResult.Cancel from its
	/// Cancel button.
	/// </summary>
	public class ProgressDialog : Form
	{
		#region Instance Variables
		public ManualResetEvent evDoneWorking = new ManualResetEvent( false );

		private Label lblMessage;
		private Button btnCancel;
		private System.Windows.Forms.Timer doneTimer;
		#endregion

		#region Constructor
		public ProgressDialog()
		{
			this.lblMessage = new Label();
			this.lblMessage.Location = new Point( 12, 12 );
			this.lblMessage.Size = new Size( 428, 48 );

			this.btnCancel = new Button();
			this.btnCancel.Anchor = ( AnchorStyles.Right | AnchorStyles.Bottom );
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point( 368, 66 );
			this.btnCancel.Size = new Size( 72, 23 );
			this.btnCancel.Text = "Cancel";
			// Cancel stays hidden until AllowCancel is set to true. Clicking it closes a modal
			// dialog with Cancel through its DialogResult.
			this.btnCancel.Visible = false;

			this.ClientSize = new Size( 452, 101 );
			this.Controls.Add( this.lblMessage );
			this.Controls.Add( this.btnCancel );
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			// With no control box, the title bar gives no way to close the dialog.
			this.ControlBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "AppLoader";

			// The worker sets evDoneWorking from its own thread: look at it from this one.
			this.doneTimer = new System.Windows.Forms.Timer();
			this.doneTimer.Interval = 100;
			this.doneTimer.Tick += new EventHandler( CheckDoneWorking );
			// Starting on Load means polling begins only once the dialog is being shown.
			this.Load += delegate { this.doneTimer.Start(); };
		}
		#endregion

		#region Properties
		public string Message
		{
			get { return lblMessage.Text; }
			set { lblMessage.Text = value; }
		}

		public bool AllowCancel
		{
			set { btnCancel.Visible = value; }
		}
		#endregion

		#region Private Methods
		private void CheckDoneWorking( object sender, EventArgs e )
		{
			// WaitOne(0) tests the event without blocking the UI thread.
			if( evDoneWorking.WaitOne( 0 ) )
			{
				// The timer is stopped first, so later ticks cannot set DialogResult again.
				doneTimer.Stop();
				this.DialogResult = DialogResult.OK;
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// The timer is disposed with the form, but evDoneWorking is not disposed here.
				doneTimer.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion
	}
}
