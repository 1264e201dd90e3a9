/*
 * Models one exchange session with its identifiers, user details and an XML-serializable list of
 * history entries. An instance is built either empty or from a message header.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Models
{
	public class CALVELIASession
	{
		//Служебные поля
		private List<CALVELIAMessage> _historyList;

		public CALVELIASession()
		{
			SessionID = "";
			ComputerCode = "";
			ProcessID = "";
			SoftVersion = "";
			ParticipantID = "";
			CustomsCode = "";
			CustomsRegNumber = "";
			StartDate = DateTime.Now;
			LastActionDate = DateTime.Now;
		}

		/// <summary>
		/// Leaves CustomsRegNumber null and StartDate and LastActionDate at DateTime.MinValue. The
		/// four user fields stay null when header.UserInfo is null.
		/// </summary>
		public CALVELIASession(EDHeader header)
		{
			SessionID = header.SessionID;
			ProcessID = header.ProcId;
			if (header.UserInfo != null)
			{
				SoftVersion = header.UserInfo.AlbumVersion;
				ComputerCode = header.UserInfo.ComputerCode;
				CustomsCode = header.UserInfo.CustomsCode;
				ParticipantID = header.UserInfo.ParticipantID;
			}

			// Only a header that names an envelope becomes the first history entry; an empty
			// EnvelopeId leaves the list empty.
			if (header.EnvelopeId.Length > 0)
				HistoryList.Add(new CALVELIAMessage(header));
		}

		public string SessionID
		{
			get;
			set;
		}

		public string ComputerCode
		{
			get;
			set;
		}

		public string ProcessID
		{
			get;
			set;
		}

		public string SoftVersion
		{
			get;
			set;
		}

		public string ParticipantID
		{
			get;
			set;
		}

		public string CustomsCode
		{
			get;
			set;
		}

		public string CustomsRegNumber
		{
			get;
			set;
		}

		public DateTime StartDate
		{
			get;
			set;
		}

		public DateTime LastActionDate
		{
			get;
			set;
		}

		[XmlArrayItem(typeof(CALVELIAMessage), ElementName = "History")]
		[XmlArray("HistoryList")]
		public List<CALVELIAMessage> HistoryList
		{
			get
			{
				// Created on first read, so the getter never returns null, even after the setter
				// was given null.
				if (_historyList == null)
					_historyList = new List<CALVELIAMessage>();
				return _historyList;
			}
			set
			{
				_historyList = value;
			}
		}
	}
}
