// Stand-in for the application that AppLoader installs and starts (bin/demoapp.exe in the
// stand-in databases): it writes its arguments to demoapp.args in its working folder, then
// waits the number of seconds that its first argument gives before it ends.
using System;
using System.IO;
using System.Threading;

class DemoApp
{
	static void Main( string[] args )
	{
		File.WriteAllText( "demoapp.args", String.Join( " ", args ) + Environment.NewLine );
		Thread.Sleep( 1000 * Int32.Parse( args[ 0 ] ) );
	}
}
