/*
 * Carries one chat line for display and XML serialization: who sent it, a sender code and name,
 * the time as text and the message body.
 */
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Models
{
	[XmlRoot("ChatMessage")]
	public class ChatMessage
	{
		public ChatMessage()
		{
		}

		//0 - от ФТС, 1 - от меня 
		public int FromType
		{
			get;
			set;
		}

		public string FromCode
		{
			get;
			set;
		}

		public string FromName
		{
			get;
			set;
		}

		public string FromTime
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}
	}
}
