/*
 * Carries sender, receiver, customs and software details from a message header. The constructor
 * starts every field as an empty string, so a fresh instance has no null properties, and
 * CALVELIASession copies four of them.
 */
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Models
{
	public class EDUserInfo
	{
		public EDUserInfo()
		{
			SenderInformation = "";
			ReceiverInformation = "";
			CustomsCode = "";
			ParticipantID = "";
			MessageKind = "";
			AlbumVersion = "";
			ExchType = "";
			ComputerCode = "";
		}

		public string SenderInformation
		{
			get;
			set;
		}

		public string ReceiverInformation
		{
			get;
			set;
		}

		public string CustomsCode
		{
			get;
			set;
		}

		public string ParticipantID
		{
			get;
			set;
		}

		public string MessageKind
		{
			get;
			set;
		}

		public string AlbumVersion
		{
			get;
			set;
		}

		public string ExchType
		{
			get;
			set;
		}

		public string ComputerCode
		{
			get;
			set;
		}
	}
}
