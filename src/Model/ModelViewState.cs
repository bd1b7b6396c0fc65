#region Using Directives
using System;
using System.Diagnostics;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// What the model hands to its view: the timings of a run and the started application.
	/// </summary>
	public class ModelViewState
	{
		/// <summary>Seconds spent setting up the ports.</summary>
		public double P1 { get; set; }
		/// <summary>Seconds spent opening the databases, on online update checks and the tree.</summary>
		public double P2 { get; set; }
		/// <summary>Seconds spent fetching files.</summary>
		public double P3 { get; set; }
		/// <summary>Seconds spent building the list of changed files.</summary>
		public double P4 { get; set; }
		public Process AppProcess { get; set; }
	}
}
