using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;

namespace RollerNetwork
{
	/*
	 * This is the object to keep track of the client information.
	 */
	internal class SocketState
	{
		/// <summary>
		/// Each receive reads at most 1024 bytes, so a longer message arrives over several
		/// callbacks. The client always uses client number 0.
		/// </summary>
		private byte[] buffer = new byte[1024];
		private Socket socket;
		private int clientNum;

		public SocketState( Socket worker, int client )
		{
			socket = worker;
			clientNum = client;
		}

		public Socket Worker
		{
			get { return socket; }
		}

		public byte[] Buffer
		{
			get { return buffer; }
		}

		public int ClientNumber
		{
			get { return clientNum; }
		}
	}
	
	/// <summary>
	/// Client interface for the Roller Program
	/// </summary>
	public class RollerClient
	{
		private Socket socket;
		private IPAddress server;
		private int port;
		private SocketState state;
		private bool connected;

		#region Delegates

		public delegate void ConnectionDelegate();
		public delegate void MessageDelegate(string message);
		
		public event ConnectionDelegate Connection;
		public event MessageDelegate Message;

		#endregion
		
		/// <summary>
		/// Constructor. Generates a TCP Socket on instantiation.
		/// </summary>
		public RollerClient()
		{
			// This is the only socket. Once Disconnect closes it, Connect cannot use it again, so
			// a new RollerClient is needed to reconnect.
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,ProtocolType.Tcp );
		}

		/// <summary>
		/// Connects to the server at the IP, and port specified
		/// </summary>
		public void Connect()
		{
			// IP and Port must be set first. This call blocks, and it throws SocketException if no
			// connection is made.
			socket.Connect( server, port );
			
			if( socket.Connected )
			{
				state = new SocketState( socket, 0 );
				// The receive loop starts before Connection is raised. Callbacks run on thread
				// pool threads, so Message handlers are not called on the caller's thread.
				socket.BeginReceive( state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback( ClientReceiveData ), state );
				OnConnected();
			}
		}

		/// <summary>
		/// Disconnects from the server.
		/// </summary>
		public void Disconnect()
		{
			connected = false;
			socket.Close();
		}
		
		/// <summary>
		/// Handles when the server calls Worker.BeginSend, in response to a client request.
		/// </summary>
		/// <param name="result">IAsyncResult returned from the BeginSend call.</param>
		private void ClientReceiveData(IAsyncResult result)
		{	
			SocketState st = (SocketState)result.AsyncState;
			
			// After Disconnect closes the socket, the pending receive ends with
			// ObjectDisposedException. That stops the loop without raising any event.
			try
			{
				int bytes = st.Worker.EndReceive(result);
				if( bytes == 0 )
				{
					// The server has closed its end of the connection.
					connected = false;
					return;
				}
				char[] charBuffer = new char[bytes + 1];
				
				// Each read is decoded on its own, with a new decoder. A multi-byte UTF-8
				// character split across two reads is not joined.
				Decoder decoder = Encoding.UTF8.GetDecoder();
				int chars = decoder.GetChars( st.Buffer, 0, bytes, charBuffer, 0);
				string msg = new string( charBuffer, 0, chars );
				
				// The next receive is started before the handler runs. Message can therefore fire
				// again on another thread while a handler is still busy.
				st.Worker.BeginReceive( st.Buffer, 0, st.Buffer.Length, SocketFlags.None, new AsyncCallback( ClientReceiveData ), st );

				OnMessage( msg );
			}
			catch (SocketException e)
			{
				// Any socket error other than a reset ends the loop and leaves Connected unchanged.
				if (e.SocketErrorCode == SocketError.ConnectionReset)
				{
					connected = false;
					Debugger.Log(1, "Socket", "Connection Reset" );
				}
			}
			catch (ObjectDisposedException){}
		}

		/// <summary>
		/// Message to send to the server
		/// </summary>
		/// <param name="message">The message.</param>
		public void Send( string message )
		{
			// Closing the StreamWriter also closes this NetworkStream. The stream does not own the
			// socket, so the socket stays open. The text is written as UTF-8.
			NetworkStream netstream = new NetworkStream( socket );
			StreamWriter stream = new StreamWriter(netstream);
			stream.Write( message );
			stream.Flush();
			stream.Close();
		}

		/// <summary>
		/// Invokes the OnConnection delegate.
		/// </summary>
		public virtual void OnConnected()
		{
			// Connected is set before handlers run, so they see it as true.
			connected = true;
			if( Connection != null )
			{
				Connection();
			}
		}
		
		/// <summary>
		/// Invokes OnMessage delegate.
		/// </summary>
		/// <param name="message">
		/// A <see cref="System.String"/> message.
		/// </param>
		public virtual void OnMessage( string message )
		{
			if( Message != null )
			{
				Message( message );
			}
		}

		/// <summary>
		/// IP address of the server.
		/// </summary>
		public string IP
		{
			// This throws NullReferenceException if IP was never set.
			get { return server.ToString(); }
			// Only a numeric address is accepted. A host name makes IPAddress.Parse throw
			// FormatException.
			set { server = IPAddress.Parse( value ); }
		}

		/// <summary>
		/// Port number to connect to.
		/// </summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}
		
		/// <summary>
		/// Whether there is a connection to the server or not.
		/// </summary>
		public bool Connected
		{
			get { return connected; }
		}
		
	}
}
