#region Using Directives
using System;
using System.Diagnostics;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// Times one step of a run.
	/// </summary>
	public class HiPerfTimer
	{
		#region Instance Variables
		private Stopwatch stopwatch = new Stopwatch();
		#endregion

		#region Public Methods
		public void Start()
		{
			stopwatch.Restart();
		}

		public void Stop()
		{
			stopwatch.Stop();
		}

		/// <summary>
		/// The time between Start and Stop, in seconds.
		/// </summary>
		public double Duration
		{
			get
			{
				return( stopwatch.Elapsed.TotalSeconds );
			}
		}
		#endregion
	}
}
