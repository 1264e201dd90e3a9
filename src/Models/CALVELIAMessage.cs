/*
 * Holds one history entry of a session: the envelope and message type it belongs to, its order and
 * date, and whether a body exists. XmlSerializer writes it as a History element.
 */
using System;
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Models
{
	/// <summary>
	/// One history entry, serialized as "History" so it matches the item name used in
	/// CALVELIASession.HistoryList.
	/// </summary>
	[XmlRoot("History")]
	public class CALVELIAMessage
	{
		/// <summary>
		/// Parameterless constructor needed by XmlSerializer; it leaves no string null and stamps
		/// the current time.
		/// </summary>
		public CALVELIAMessage()
		{
			HistoryID = -1;
			Order = 0;
			MessageType = "";
			EnvelopeID = "";
			InitialEnvelopeID = "";
			Date = DateTime.Now;
			BodyExists = true;
		}

		/// <summary>
		/// Copies the header fields one to one; BodyExists starts true here as well.
		/// </summary>
		public CALVELIAMessage(EDHeader header)
		{
			HistoryID = header.HistoryId;
			Order = header.Order;
			MessageType = header.MessageType;
			EnvelopeID = header.EnvelopeId;
			InitialEnvelopeID = header.InitialEnvelopeId;
			Date = header.ActionDate;
			BodyExists = true;
		}

		public int HistoryID
		{
			get;
			set;
		}

		public int Order
		{
			get;
			set;
		}

		public string MessageType
		{
			get;
			set;
		}

		public string EnvelopeID
		{
			get;
			set;
		}

		public string InitialEnvelopeID
		{
			get;
			set;
		}

		public DateTime Date
		{
			get;
			set;
		}

		public bool BodyExists
		{
			get;
			set;
		}
	}
}
