/*
 * Holds workplace account details and builds them from a SOAP getWorkplaceInfoResponse.
 * CreateFromEnvelope walks a fixed element path and fails with ApplicationException at any missing
 * level. It then fills the optional fields, keeping the defaults where elements are absent.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Models
{
	public class ClientInfo
	{
		/// <summary>
		/// These defaults remain until CreateFromEnvelope or a caller overwrites them.
		/// </summary>
		public ClientInfo()
		{
			CompanyName = "Неизвестно";
			MoneyAmount = "0.00";
			ComputerCode = "Неизвестно";
			Status = "Неизвестно";
		}

		public string CompanyName
		{
			get;
			set;
		}

		public string MoneyAmount
		{
			get;
			set;
		}

		public string ComputerCode
		{
			get;
			set;
		}

		public string Status
		{
			get;
			set;
		}

		public static ClientInfo CreateFromEnvelope(XmlDocument msg)
		{
			ClientInfo edWorkInfo = new ClientInfo();
			XmlNamespaceManager nsms = new XmlNamespaceManager(msg.NameTable);
			nsms.AddNamespace("env", "http://schemas.xmlsoap.org/soap/envelope/");
			nsms.AddNamespace("ns2", "http://ru.evvetec.di.connectors:1.1.0");
			nsms.AddNamespace("ns3", "http://ru.evvetec.di.connectors/xsd:1.1.0");
			// The // search finds the Envelope anywhere in the document. The levels below must be
			// direct children, in this order.
			XmlElement eEnvelope = msg.DocumentElement.SelectSingleNode("//env:Envelope", nsms) as XmlElement;
			if (eEnvelope == null) throw new ApplicationException("Не найден тэг Envelope");
			XmlElement eBody = eEnvelope.SelectSingleNode("env:Body", nsms) as XmlElement;
			if (eBody == null) throw new ApplicationException("Не найден тэг Body");
			XmlElement eResponse = eBody.SelectSingleNode("ns2:getWorkplaceInfoResponse", nsms) as XmlElement;
			if (eResponse == null) throw new ApplicationException("Не найден тэг getWorkplaceInfoResponse");
			// return and ComputerCode carry no prefix, so only elements in no namespace match.
			XmlElement eReturn = eResponse.SelectSingleNode("return", nsms) as XmlElement;
			if (eReturn == null) throw new ApplicationException("Не найден тэг return");
			XmlElement eWorkInfo = eReturn.SelectSingleNode("ns3:WorkplaceInfo", nsms) as XmlElement;
			if (eWorkInfo == null) throw new ApplicationException("Не найден тэг WorkplaceInfo");
			XmlElement e = eWorkInfo.SelectSingleNode("ns3:balance", nsms) as XmlElement;
			if (e != null) edWorkInfo.MoneyAmount = e.InnerText;
			else edWorkInfo.MoneyAmount = "0.00";
			e = eWorkInfo.SelectSingleNode("ns3:client_name", nsms) as XmlElement;
			if (e != null) edWorkInfo.CompanyName = e.InnerText;
			else edWorkInfo.CompanyName = "Неизвестно";
			e = eWorkInfo.SelectSingleNode("ns3:tariff_type", nsms) as XmlElement;
			if (e != null)
			{
				// Tariff code 0 also overwrites the client name read above, so this check must
				// stay after client_name. Codes other than 0, 1 and 2 only set Status.
				if (e.InnerText == "1") edWorkInfo.Status = "Безлимитный тариф";
				else if (e.InnerText == "2") edWorkInfo.Status = "Разовый (лимитированный) тариф";
				else if (e.InnerText == "0")
				{
					edWorkInfo.CompanyName = "Не зарегистрирован";
					edWorkInfo.Status = "Тариф не определен";
				}
				else edWorkInfo.Status = "Тариф не определен";
			}
			else
				edWorkInfo.CompanyName = "Тариф не определен";
					
			// ComputerCode is read from return, not from WorkplaceInfo; if it is absent, the
			// default stays.
			e = eReturn.SelectSingleNode("ComputerCode", nsms) as XmlElement;
			if (e != null) edWorkInfo.ComputerCode = e.InnerText;
			return edWorkInfo;
		}
	}
}
