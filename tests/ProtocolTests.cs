/*
 * Checks that RollerProtocol.CreateMessage builds XML that validates against roller.xsd and
 * carries its arguments as attributes of the message element, and that a new RollerMessage can be
 * created.
 */
using System.Xml;
using System.Xml.Schema;
using Xunit;
using RollerNetwork;

namespace RollerNetwork.Tests
{
	/// <summary>
	/// The messages of <see cref="RollerProtocol"/> and the schema that <see cref="RollerMessage"/> loads.
	/// </summary>
	public class ProtocolTests
	{
		private const string Namespace = "http://www.schemas.example/d20roller";

		/// <summary>
		/// Loads a message, validates it against roller.xsd and returns its element.
		/// </summary>
		private static XmlElement Validated( string message )
		{
			XmlDocument doc = new XmlDocument();
			// The schema path is relative, so roller.xsd must be found from where the tests run.
			doc.Schemas.Add( Namespace, "roller.xsd" );
			doc.LoadXml( message );
			// With no handler passed, a validation error throws; the validity check below also
			// rules out an element left unvalidated.
			doc.Validate( null );
			Assert.Equal( XmlSchemaValidity.Valid, doc.DocumentElement.SchemaInfo.Validity );
			return doc.DocumentElement;
		}

		[Fact]
		public void RollerMessageLoadsTheSchema()
		{
			Assert.Equal( MessageType.Connect, new RollerMessage().Type );
		}

		[Fact]
		public void CreateMessageWithPlayerCarriesItsValues()
		{
			XmlElement message = Validated( RollerProtocol.CreateMessage( MessageType.Roll, "2d20", new Player( "Ann", 3 ) ) );

			Assert.Equal( "message", message.LocalName );
			Assert.Equal( "Roll", message.GetAttribute( "type" ) );
			// The roll text travels in the id attribute, and the Player's number comes out as the
			// client attribute.
			Assert.Equal( "2d20", message.GetAttribute( "id" ) );
			Assert.Equal( "Ann", message.GetAttribute( "player" ) );
			Assert.Equal( "3", message.GetAttribute( "client" ) );
		}

		[Fact]
		public void CreateMessageWithoutPlayerHasNoPlayer()
		{
			XmlElement message = Validated( RollerProtocol.CreateMessage( MessageType.Result, "17" ) );

			Assert.Equal( "Result", message.GetAttribute( "type" ) );
			Assert.Equal( "17", message.GetAttribute( "id" ) );
			Assert.False( message.HasAttribute( "player" ) );
			Assert.False( message.HasAttribute( "client" ) );
		}
	}
}
