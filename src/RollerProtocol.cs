using System;
using System.Xml;

namespace RollerNetwork
{
	/// <summary>
	/// Commands for determining what message was recieved.
	/// </summary>
	public enum MessageType
	{
		/// <summary>
		/// Message to connect.
		/// </summary>
		Connect = 0, 
		/// <summary>
		/// Reply by server.
		/// </summary>
		Connected = 1,
		/// <summary>
		/// Roll the dice.
		/// </summary>
		Roll = 2,
		/// <summary>
		/// Add a number to the roll.
		/// </summary>
		Add = 3,
		/// <summary>
		/// Remove a number from the roll.
		/// </summary>
		Remove = 4, // remove a number from the roll (used in result)
		/// <summary>
		/// Roll result.
		/// </summary>
		Result = 5 // the result of a roll
	};

	/// <summary>
	/// Creates messages to send via the network to the server and clients.
	/// </summary>
	public sealed class RollerProtocol
	{
		/// <summary>
		/// Creates messages to send via the network to the server and clients.
		/// </summary>
		/// <param name="type">
		/// A <see cref="MessageType"/> that describes what type of message it is.
		/// </param>
		/// <param name="id">
		/// A <see cref="System.String"/> that is used to create a roll2d20 id.
		/// </param>
		/// <param name="player">
		/// A <see cref="Player"/> to identify who sent the message.
		/// </param>
		/// <returns>
		/// A <see cref="System.String"/> holding the message element of roller.xsd as XML text.
		/// </returns>
		public static string CreateMessage( MessageType type, string id, Player player )
		{
			XmlDocument doc = new XmlDocument();
			XmlElement message = doc.CreateElement( "message", "http://www.schemas.example/d20roller" );
			message.SetAttribute( "type", type.ToString() );
			message.SetAttribute( "id", id );
			
			if( player != null )
			{
				message.SetAttribute( "player", player.Name );
				message.SetAttribute( "client", player.ClientNumber.ToString() );
			}
			
			return message.OuterXml;
		}

		/// <summary>
		/// Creates a message without specifying the roll Id as well as having no player information.
		/// </summary>
		/// <param name="type">
		/// A <see cref="MessageType"/>that uses the server command set.
		/// </param>
		/// <param name="id">
		/// A <see cref="System.String"/> Used to create the roll Id.
		/// </param>
		/// <returns>
		/// A <see cref="System.String"/> holding the message element of roller.xsd as XML text.
		/// </returns>
		public static string CreateMessage(MessageType type, string id )
		{
			return CreateMessage( type, id, null );
		}
	}
}
