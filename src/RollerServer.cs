using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace RollerNetwork
{
	/// <summary>
	/// A server class for roller games.
	/// </summary>
	public class RollerServer
	{
		#region Delegates and Events

		/// <summary>
		/// Delegate for Message event.
		/// </summary>
		/// <param name="message">
		/// A <see cref="System.String"/> 
		/// </param>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number that sent the message.
		/// </param>
		public delegate void MessageDelegate( string message, int client );
		
		/// <summary>
		/// Event that allows for message recieved from client to be responded to.
		/// </summary>
		public event MessageDelegate Message;

		/// <summary>
		/// Delegate for connection events.
		/// </summary>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number connecting.
		/// </param>
		public delegate void ConnectionDelegate( int client );
				
		/// <summary>
		/// Event that allows for a client to establish a connection to the server.
		/// </summary>
		public event ConnectionDelegate Connect;

		/// <summary>
		/// Event that allows a client to disconnect from the server.
		/// </summary>
		public event ConnectionDelegate Disconnect;

		#endregion
		
		/// <summary>
		/// Client number n lives at index n-1. A disconnected client's slot is set to null rather
		/// than removed, so later clients keep their numbers.
		/// </summary>
		List<Socket> clientSocketList;
		
		private int port;
		private Socket mainSocket;
		private int clientCount;
		private bool started;

		/// <summary>
		/// Initializes Server.
		/// </summary>
		public RollerServer()
		{
			clientSocketList = new List<Socket>();
			mainSocket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
		}

		/// <summary>
		/// Starts listening for connections and accepting clients.
		/// </summary>
		public void Start()
		{
			IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, port);
			mainSocket.Bind( ipLocal );
			// 4 is the backlog of connections still waiting to be accepted. It does not limit how
			// many players can join.
			mainSocket.Listen( 4 );
			mainSocket.BeginAccept( new AsyncCallback(ServerAsyncCallback), null);
			started = true;
		}
		
		/// <summary>
		/// Stops the server from listening for connections and accepting clients.
		/// Also closes the main socket and stops all current connections.
		/// </summary>
		public void Stop()
		{
			started = false;
			foreach( Socket client in clientSocketList )
			{
				if( client != null )
				{
					client.Close();
				}
			}
			
			// Close waits up to 10 seconds for queued data to be sent before the listener shuts
			// down.
			mainSocket.Close( 10 );
		}
		
		/// <summary>
		/// Handles when a client connects to the server.
		/// </summary>
		/// <param name="result">IAsyncResult for the BeginAccept call</param>
		private void ServerAsyncCallback( IAsyncResult result )
		{
			try
			{
				Socket worker = mainSocket.EndAccept( result );
				Interlocked.Increment( ref clientCount );
				clientSocketList.Add( worker );
				
				// The client number is the new socket's place in the list plus one, so the first
				// client gets 1 and a number is never given again.
				SocketState state = new SocketState( worker, clientSocketList.Count );
								
				worker.BeginReceive( state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
				                    new AsyncCallback(WorkerAsyncCallback), state );
				                    
				// The next accept is issued only after this client is fully set up. Accept
				// callbacks therefore run one at a time, and list additions never overlap.
				mainSocket.BeginAccept( new AsyncCallback(ServerAsyncCallback), null);
				
				OnConnect( state.ClientNumber );
			}
			catch (ObjectDisposedException)
			{
				// After Stop closes the listener, the pending accept ends here.
				Debugger.Log( 0, "1", "Socket has been closed");
			}
		}

		/// <summary>
		/// Handles when the server calls Worker.BeginSend, in response to a client request.
		/// </summary>
		/// <param name="result">IAsyncResult returned from the BeginSend call.</param>
		private void WorkerAsyncCallback( IAsyncResult result )
		{
			SocketState st = (SocketState)result.AsyncState;

			try
			{
				int bytes = st.Worker.EndReceive( result );
				if( bytes == 0 )
				{
					// The client has closed its end of the connection.
					OnDisconnect( st.ClientNumber );
					return;
				}
				char[] charBuffer = new char[bytes + 1];
			
				Decoder decoder = Encoding.UTF8.GetDecoder();
				int chars = decoder.GetChars( st.Buffer, 0, bytes, charBuffer, 0);
				
				// The next receive is started before Message is raised. Handlers may run at the
				// same time for different clients, on thread pool threads.
				st.Worker.BeginReceive( st.Buffer, 0, st.Buffer.Length, SocketFlags.None,
				                       new AsyncCallback(WorkerAsyncCallback), st );
				
				OnMessage( new string( charBuffer, 0, chars ), st.ClientNumber );
			}
			catch (SocketException ex)
			{
				if (ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					// Only a connection reset reports a disconnect. Other socket errors end this
					// client's loop silently.
					OnDisconnect(st.ClientNumber);
				}
			}
			catch (ObjectDisposedException){}
		}

		/// <summary>
		/// Sends a message to one client.
		/// </summary>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number to send message to.
		/// </param>
		/// <param name="message">
		/// A <see cref="System.String"/> message to send.
		/// </param>
		public void Send( int client, string message )
		{
			// Sends encode as UTF-8, as receives decode.
			byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);
			
			try
			{
				// The client number is 1-based. A number outside the list throws
				// ArgumentOutOfRangeException, which is not caught here. A null slot means the
				// client is gone and is skipped.
				if( clientSocketList[client-1] != null && clientSocketList[client-1].Connected )
				{
					clientSocketList[client-1].Send( byData );
				}
			}
			catch( SocketException ex )
			{
				if( ex.SocketErrorCode == SocketError.ConnectionReset )
				{
					OnDisconnect( client );
				}
			}
		}
		
		/// <summary>
		/// Sends a message to all the clients.
		/// </summary>
		/// <param name="message">
		/// A <see cref="System.String"/> message to send.
		/// </param>
		public void Send( string message )
		{
			byte[] byData = System.Text.Encoding.UTF8.GetBytes(message);

			// Slots are read by index, as OnDisconnect may null one while the sends go on.
			for( int i = 0; i < clientSocketList.Count; i++ )
			{
				Socket client = clientSocketList[i];
				try
				{
					if( client != null && client.Connected )
					{
						client.Send( byData );
					}
				}
				catch(SocketException ex)
				{
					if( ex.SocketErrorCode == SocketError.ConnectionReset )
					{
						// The client number is the socket's list position plus one.
						OnDisconnect( i + 1 );
					}
				}
			}
		}
		
		/// <summary>
		/// Disconnects a client given the client number.
		/// </summary>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number.
		/// </param>
		public void DisconnectClient( int client )
		{
			// Closing makes the client's pending receive end with ObjectDisposedException.
			// Disconnect is therefore raised only from here.
			clientSocketList[client-1].Close();
			OnDisconnect( client );
		}

		/// <summary>
		/// Invokes the OnConnect delegate.
		/// </summary>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number.
		/// </param>
		public virtual void OnConnect( int client )
		{
			if( Connect != null )
			{
				Connect( client );
			}
		}
		
		/// <summary>
		/// Invokes the OnDisconnect method.
		/// </summary>
		/// <param name="client">
		/// A <see cref="System.Int32"/> Client number.
		/// </param>
		public virtual void OnDisconnect( int client )
		{
			// A send and the pending receive can both see the same client go, so only the first
			// of them empties its slot and goes on.
			lock( clientSocketList )
			{
				if( clientSocketList[client - 1] == null )
				{
					return;
				}
				clientSocketList[client - 1] = null;
			}
			
			// Clients counts live connections, so every disconnect decreases it.
			Interlocked.Decrement( ref clientCount );
			
			if( Disconnect != null )
			{
				Disconnect( client );
			}
		}

		/// <summary>
		/// OnMessage method.
		/// </summary>
		/// <param name="message">
		/// A <see cref="System.String"/> message
		/// </param>
		/// <param name="client">
		/// A <see cref="System.Int32"/> client number.
		/// </param>
		public virtual void OnMessage( string message, int client )
		{
			if( Message != null )
			{
				Message( message, client );
			}
		}
				
		/// <summary>
		/// Port to listen to for connections.
		/// </summary>
		public int Port
		{
			get { return port; }
			set { port = value; }
		}

		/// <summary>
		/// How many clients are connected.
		/// </summary>
		public int Clients
		{
			get { return clientCount; }
		}

		/// <summary>
		/// Whether the server is actively accepting connections.
		/// </summary>
		public bool Started
		{
			get { return started; }
		}
	}
}
