using System;
using System.Xml;

namespace RollerNetwork
{
	/// <summary>
	/// Provides ability to translate messages.
	/// </summary>
	public class RollerMessage
	{
		private XmlDocument doc;
		private MessageType type;

		/// <summary>
		/// Constructor.
		/// </summary>
		public RollerMessage()
		{
			doc = new XmlDocument();

			// Adding the schema loads roller.xsd right away, resolved against the current
			// directory, so a missing or invalid file makes this constructor throw.
			doc.Schemas.Add( "http://www.schemas.example/d20roller", "roller.xsd" );
		}

		/// <summary>
		/// The type of message sent..
		/// </summary>
		public MessageType Type
		{
			get{ return type; }
		}
	}
}
