/*
 * Runs RollerServer and RollerClient over real loopback sockets: each test starts a server,
 * connects clients and asserts on the events its handlers push into BlockingCollection queues. The
 * handlers run on other threads, so every check goes through Next or a bounded SpinUntil or
 * TryTake, and a lost event fails the test after the timeout instead of hanging it. Client numbers
 * follow connection order, so each test waits for one Connect event before opening the next
 * connection.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using RollerNetwork;

namespace RollerNetwork.Tests
{
	/// <summary>
	/// <see cref="RollerServer"/> and <see cref="RollerClient"/> on 127.0.0.1, one port a test.
	/// Events arrive on thread pool threads, so each is awaited for at most <see cref="Wait"/> ms.
	/// </summary>
	public class NetworkTests
	{
		/// <summary>
		/// Five seconds, used by Next, the spin waits, the raw socket's read timeout and the wait
		/// on the send task.
		/// </summary>
		private const int Wait = 5000;

		/// <summary>
		/// Starts a server that writes its events to the queue as "Connect 1", "Message 1 text" and "Disconnect 1".
		/// </summary>
		private static RollerServer StartServer( int port, BlockingCollection<string> events )
		{
			// The handlers are attached before Start so that a connection accepted at once still
			// reaches the queue.
			RollerServer server = new RollerServer();
			server.Port = port;
			server.Connect += client => events.Add( "Connect " + client );
			server.Message += ( message, client ) => events.Add( "Message " + client + " " + message );
			server.Disconnect += client => events.Add( "Disconnect " + client );
			server.Start();
			return server;
		}

		/// <summary>
		/// Connects a client that writes each message it receives to the queue.
		/// </summary>
		private static RollerClient ConnectClient( int port, BlockingCollection<string> received )
		{
			RollerClient client = new RollerClient();
			client.IP = "127.0.0.1";
			client.Port = port;
			client.Message += message => received.Add( message );
			client.Connect();
			return client;
		}

		private static string Next( BlockingCollection<string> queue )
		{
			string item;
			// TryTake returns false after Wait ms with nothing taken, which turns a lost event
			// into a failure.
			Assert.True( queue.TryTake( out item, Wait ), "nothing arrived in time" );
			return item;
		}

		[Fact]
		public void ClientMessageReachesServer()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			RollerServer server = StartServer( 47311, events );
			RollerClient client = ConnectClient( 47311, new BlockingCollection<string>() );
			Assert.Equal( "Connect 1", Next( events ) );

			client.Send( "hello" );
			Assert.Equal( "Message 1 hello", Next( events ) );

			client.Disconnect();
			server.Stop();
		}

		[Fact]
		public void SendReachesOneClientOrAll()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			BlockingCollection<string> first = new BlockingCollection<string>();
			BlockingCollection<string> second = new BlockingCollection<string>();
			RollerServer server = StartServer( 47312, events );
			ConnectClient( 47312, first );
			Assert.Equal( "Connect 1", Next( events ) );
			ConnectClient( 47312, second );
			Assert.Equal( "Connect 2", Next( events ) );

			// Non-ASCII characters check that text survives encoding on the way out and back.
			server.Send( 2, "to two é" );
			Assert.Equal( "to two é", Next( second ) );
			server.Send( "to all ü" );
			Assert.Equal( "to all ü", Next( first ) );
			Assert.Equal( "to all ü", Next( second ) );

			server.Stop();
		}

		[Fact]
		public void SendToAllGoesOnWhenAClientLeavesDuringIt()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			RollerServer server = StartServer( 47317, events );
			TcpClient slow = new TcpClient();
			// A small receive buffer on a client that is not yet reading lets the server's write
			// of the large message fill up and block.
			slow.ReceiveBufferSize = 4096;
			slow.ReceiveTimeout = Wait;
			slow.Connect( "127.0.0.1", 47317 );
			Assert.Equal( "Connect 1", Next( events ) );
			RollerClient leaving = ConnectClient( 47317, new BlockingCollection<string>() );
			Assert.Equal( "Connect 2", Next( events ) );

			// The send to client 1 blocks until it reads, and client 2 leaves meanwhile.
			string message = new string( 'x', 8 << 20 );
			// 8 << 20 is 8,388,608 characters, more than the socket buffers hold, so the send runs
			// on its own task while the test goes on.
			Task send = Task.Run( () => server.Send( message ) );
			// Waiting for the first bytes makes sure the send to the slow client has begun before
			// client 2 leaves.
			Assert.True( SpinWait.SpinUntil( () => slow.Available > 0, Wait ) );
			leaving.Disconnect();
			Assert.Equal( "Disconnect 2", Next( events ) );

			byte[] buffer = new byte[65536];
			int total = 0, read;
			// The loop stops once message.Length bytes have arrived, so the equality below expects
			// one byte per 'x' and no extra bytes.
			while( total < message.Length && ( read = slow.GetStream().Read( buffer, 0, buffer.Length ) ) > 0 )
			{
				total += read;
			}
			Assert.Equal( message.Length, total );
			// The send must finish once the slow client has drained it, despite client 2 leaving
			// midway.
			Assert.True( send.Wait( Wait ) );

			slow.Close();
			server.Stop();
		}

		[Fact]
		public void DisconnectsAreRaisedOnceAndNewClientsGetNewNumbers()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			BlockingCollection<string> first = new BlockingCollection<string>();
			BlockingCollection<string> third = new BlockingCollection<string>();
			RollerServer server = StartServer( 47313, events );
			RollerClient client1 = ConnectClient( 47313, first );
			Assert.Equal( "Connect 1", Next( events ) );
			RollerClient client2 = ConnectClient( 47313, new BlockingCollection<string>() );
			Assert.Equal( "Connect 2", Next( events ) );

			server.DisconnectClient( 1 );
			Assert.Equal( "Disconnect 1", Next( events ) );
			Assert.True( SpinWait.SpinUntil( () => !client1.Connected, Wait ) );
			client2.Disconnect();
			Assert.Equal( "Disconnect 2", Next( events ) );

			// With 1 and 2 gone, the next client is expected to get 3, so numbers are not reused.
			ConnectClient( 47313, third );
			Assert.Equal( "Connect 3", Next( events ) );
			server.Send( 3, "to three" );
			Assert.Equal( "to three", Next( third ) );

			string extra;
			// No further event may come within 200 ms; extra is shown only when one does.
			Assert.False( events.TryTake( out extra, 200 ), "unexpected server event: " + extra );
			// The client cut off by the server must receive nothing from the later send.
			Assert.Empty( first );
			Assert.Equal( 1, server.Clients );
			server.Stop();
		}

		[Fact]
		public void StopEndsConnectionsAndRaisesNoConnect()
		{
			BlockingCollection<string> events = new BlockingCollection<string>();
			RollerServer server = StartServer( 47314, events );
			RollerClient client = ConnectClient( 47314, new BlockingCollection<string>() );
			Assert.Equal( "Connect 1", Next( events ) );

			server.Stop();
			Assert.True( SpinWait.SpinUntil( () => !client.Connected, Wait ) );
			string extra;
			// The queue must stay empty, so Stop is expected to raise neither Connect nor
			// Disconnect for the client it drops.
			Assert.False( events.TryTake( out extra, 200 ), "unexpected server event: " + extra );
			Assert.False( server.Started );
		}

		[Fact]
		public void StopWithoutClientsLeavesStartedFalse()
		{
			RollerServer server = StartServer( 47315, new BlockingCollection<string>() );
			server.Stop();
			Assert.False( server.Started );
		}

		[Fact]
		public void ConnectWithoutServerThrows()
		{
			RollerClient client = new RollerClient();
			client.IP = "127.0.0.1";
			client.Port = 47316;
			// No server listens on this port in these tests, and the refused connection comes out
			// of Connect as a SocketException.
			Assert.Throws<SocketException>( () => client.Connect() );
		}
	}
}
