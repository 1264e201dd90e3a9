/*
 * Checks how model objects are read from XML. Envelopes built by Envelopes.Create feed
 * EDHeader.CreateFromEnvelope, and a getWorkplaceInfoResponse document built by WorkplaceInfo
 * feeds ClientInfo.CreateFromEnvelope. Further tests cover the header's XML round trip and the log
 * text of a message that has no header. Load throws on malformed XML, so the refusal tests reach
 * the model code only with well-formed documents.
 */
using System;
using System.Xml;
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using Xunit;

namespace LanneNex.Tests
{
    public class ModelsTests
    {
        private static XmlDocument Load(string xml)
        {
            var xd = new XmlDocument();
            xd.LoadXml(xml);
            return xd;
        }

        [Fact]
        public void EnvelopeHeaderIsReadFromItsFields()
        {
            // Both sender and receiver customs are given here. The assertion on CustomsCode shows
            // that the receiver code 10000000 is the one used.
            var header = EDHeader.CreateFromEnvelope(Load(Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000001",
                initialEnvelopeId: "INITIAL", messageType: "CMN.11001", processId: "PROC-1",
                customs: "<edhead:SenderCustoms><edhead:CustomsCode>20000000</edhead:CustomsCode></edhead:SenderCustoms>" +
                    "<edhead:ReceiverCustoms><edhead:CustomsCode>10000000</edhead:CustomsCode></edhead:ReceiverCustoms>")));

            // AlbumVersion is the part of SoftVersion before the slash, so "5.21.0/3.0.8" gives
            // "5.21.0".
            Assert.Equal("5.21.0", header.UserInfo.AlbumVersion);
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000001", header.EnvelopeId);
            Assert.Equal("INITIAL", header.InitialEnvelopeId);
            Assert.Equal("CMN.11001", header.MessageType);
            Assert.Equal("PROC-1", header.ProcId);
            Assert.Equal("1234567890", header.UserInfo.ParticipantID);
            Assert.Equal("10000000", header.UserInfo.CustomsCode);
            Assert.Equal("1", header.UserInfo.ExchType);
            Assert.True(header.IsOut);
        }

        [Fact]
        public void SenderCustomsIsUsedWithoutReceiver()
        {
            var header = EDHeader.CreateFromEnvelope(Load(Envelopes.Create(
                customs: "<edhead:SenderCustoms><edhead:CustomsCode>20000000</edhead:CustomsCode></edhead:SenderCustoms>")));

            Assert.Equal("20000000", header.UserInfo.CustomsCode);
            // An envelope without InitialEnvelopeID yields an empty string, not null.
            Assert.Equal("", header.InitialEnvelopeId);
        }

        /// <summary>
        /// The cases are a SoftVersion with no slash or with two slashes, an envelope id that is
        /// not GUID-shaped, no customs element at all, and no env:Body. Each one must throw
        /// ApplicationException.
        /// </summary>
        [Theory]
        [InlineData("softVersion", "5.21.0")]
        [InlineData("softVersion", "5.21.0/3.0.8/1")]
        [InlineData("envelopeId", "SHORT-ID")]
        [InlineData("customs", "")]
        [InlineData("body", "")]
        public void BrokenEnvelopeIsRefused(string field, string value)
        {
            // The field name selects which Create parameter receives the value. Any name not
            // matched earlier falls through to body.
            string xml =
                field == "softVersion" ? Envelopes.Create(softVersion: value) :
                field == "envelopeId" ? Envelopes.Create(envelopeId: value) :
                field == "customs" ? Envelopes.Create(customs: value) :
                Envelopes.Create(body: value);

            Assert.Throws<ApplicationException>(() => EDHeader.CreateFromEnvelope(Load(xml)));
        }

        [Fact]
        public void HeaderXmlRoundTrips()
        {
            var header = EDHeader.CreateFromEnvelope(Load(Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000002")));
            header.SessionID = "S-1";
            header.HistoryId = 7;
            header.Order = 4;

            // Header to XML string and back. SessionID and HistoryId, which are set by hand, must
            // survive the trip.
            var copy = EDHeader.CreateHeaderFromXml(EDHeader.CreateXmlFromHeader(header));

            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000002", copy.EnvelopeId);
            Assert.Equal("S-1", copy.SessionID);
            Assert.Equal(7, copy.HistoryId);
            // The copy reports IsIn, while a header read straight from an envelope reports IsOut,
            // as the first test shows.
            Assert.True(copy.IsIn);
            Assert.Equal("10000000", copy.UserInfo.CustomsCode);
            // Unclosed XML makes CreateHeaderFromXml return null rather than throw.
            Assert.Null(EDHeader.CreateHeaderFromXml("<Header>"));
        }

        [Fact]
        public void LogEntryWithoutHeaderIsWritten()
        {
            // The cast picks the constructor overload that takes an EDHeader, so the entry is
            // built with a null header.
            var entry = new EDMessageEventArgs("Ошибка сохранения", (EDHeader)null);

            Assert.EndsWith("Ошибка сохранения", entry.ToShortString());
            Assert.Contains("Текст: Ошибка сохранения", entry.ToLongString());
        }

        private static string WorkplaceInfo(string fields)
        {
            // ComputerCode sits inside return next to WorkplaceInfo, not inside it. The given
            // field elements go into WorkplaceInfo.
            return "<env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Body>" +
                "<ns2:getWorkplaceInfoResponse xmlns:ns2=\"http://ru.evvetec.di.connectors:1.1.0\" xmlns:ns3=\"http://ru.evvetec.di.connectors/xsd:1.1.0\">" +
                "<return><ns3:WorkplaceInfo>" + fields + "</ns3:WorkplaceInfo><ComputerCode>PC-1</ComputerCode></return>" +
                "</ns2:getWorkplaceInfoResponse></env:Body></env:Envelope>";
        }

        /// <summary>
        /// Tariffs 1 and 2 give their own status texts. Tariff 0 replaces the company name whatever
        /// client_name says. An unknown code such as 9 keeps the name and gets the
        /// undetermined-tariff status.
        /// </summary>
        [Theory]
        [InlineData("1", "ООО Клиент", "Безлимитный тариф")]
        [InlineData("2", "ООО Клиент", "Разовый (лимитированный) тариф")]
        [InlineData("0", "Не зарегистрирован", "Тариф не определен")]
        [InlineData("9", "ООО Клиент", "Тариф не определен")]
        public void ClientInfoStatusFollowsTariff(string tariff, string companyName, string status)
        {
            var client = ClientInfo.CreateFromEnvelope(Load(WorkplaceInfo(
                "<ns3:balance>150.25</ns3:balance><ns3:client_name>ООО Клиент</ns3:client_name><ns3:tariff_type>" + tariff + "</ns3:tariff_type>")));

            Assert.Equal(companyName, client.CompanyName);
            Assert.Equal(status, client.Status);
            // The balance text is passed through as written, with no reformatting.
            Assert.Equal("150.25", client.MoneyAmount);
            Assert.Equal("PC-1", client.ComputerCode);
        }

        [Fact]
        public void ClientInfoWithoutFieldsTakesDefaults()
        {
            // An empty WorkplaceInfo element still parses. Each missing field falls back to a
            // fixed default instead of throwing.
            var client = ClientInfo.CreateFromEnvelope(Load(WorkplaceInfo("")));

            Assert.Equal("0.00", client.MoneyAmount);
            Assert.Equal("Тариф не определен", client.CompanyName);
            Assert.Equal("Неизвестно", client.Status);
        }

        [Fact]
        public void ClientInfoWithoutWorkplaceIsRefused()
        {
            // Removing the WorkplaceInfo element itself, not just emptying it, makes parsing
            // throw.
            var xml = WorkplaceInfo("").Replace("<ns3:WorkplaceInfo></ns3:WorkplaceInfo>", "");
            Assert.Throws<ApplicationException>(() => ClientInfo.CreateFromEnvelope(Load(xml)));
        }
    }
}
