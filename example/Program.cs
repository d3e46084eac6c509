using System;
using System.Threading;
using RollerNetwork;

namespace RollerNetwork.Example
{
	/// <summary>
	/// Plays the library's caller: a <see cref="RollerServer"/> that sends every message it receives on to
	/// all its clients, and one <see cref="RollerClient"/> that sends each line of standard input as a roll.
	/// </summary>
	public static class Program
	{
		public static void Main( string[] args )
		{
			if( args.Length != 2 )
			{
				Console.WriteLine( "usage: mono Example.exe PORT NAME" );
				return;
			}
			int port = int.Parse( args[0] );
			Player player = new Player( args[1], 1 );
			AutoResetEvent echoed = new AutoResetEvent( false );
			ManualResetEvent gone = new ManualResetEvent( false );

			RollerServer server = new RollerServer();
			server.Port = port;
			server.Connect += client => Console.WriteLine( "server: Connect " + client );
			server.Disconnect += client =>
			{
				Console.WriteLine( "server: Disconnect " + client );
				gone.Set();
			};
			server.Message += ( message, client ) =>
			{
				Console.WriteLine( "server: from client " + client + ": " + message );
				server.Send( message );
			};
			server.Start();

			RollerClient rollerClient = new RollerClient();
			rollerClient.IP = "127.0.0.1";
			rollerClient.Port = port;
			rollerClient.Message += message =>
			{
				Console.WriteLine( "client: received " + message );
				echoed.Set();
			};
			rollerClient.Connect();

			// Each line waits for its echo, so that messages stay apart on the stream.
			string line;
			while( ( line = Console.ReadLine() ) != null )
			{
				rollerClient.Send( RollerProtocol.CreateMessage( MessageType.Roll, line, player ) );
				echoed.WaitOne( 5000 );
			}

			rollerClient.Disconnect();
			gone.WaitOne( 5000 );
			server.Stop();
		}
	}
}
