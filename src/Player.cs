using System;

namespace RollerNetwork
{
	/// <summary>
	/// Defines a player to mangage who is sending messages.
	/// </summary>
	public class Player
	{
		private string playerName;
		/// <summary>
		/// This matches the RollerServer client number, which is the socket list index plus one.
		/// </summary>
		private int socketNumber;
		
		/// <summary>
		/// Class Initializer
		/// </summary>
		/// <param name="name">
		/// Name to remember for players when choosing who gets what message.
		/// </param>
		/// <param name="clientNumber">
		/// Client number of this player to determine who they are on the server.
		/// </param>
		public Player( string name, int clientNumber )
		{
			playerName = name;
			socketNumber = clientNumber;
		}

		/// <summary>
		/// Name of the person playing.
		/// </summary>
		public string Name
		{
			get{ return playerName; }
		}
		
		/// <summary>
		/// Socket number of the player.
		/// </summary>
		public int ClientNumber
		{
			get{ return socketNumber; }
		}
		
		/// <summary>
		/// The Name of the person playing.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> Player's name.
		/// </returns>
		public override string ToString()
		{
			// A Player therefore shows as its name wherever it is turned into a string.
			return playerName;
		}
	}
}
