/*
 * Builds the XML envelope strings that the tests parse, and keeps the document used as their
 * default payload. Each part of Create has a default value, so a test names only the field it
 * checks. Document is reused as the message body when a test compares what it reads back.
 */
using System;

namespace LanneNex.Tests
{
    /// <summary>
    /// Envelopes in the form that EDHeader.CreateFromEnvelope reads.
    /// </summary>
    internal static class Envelopes
    {
        /// <summary>
        /// Tests compare message bodies against this exact text, so a change here must keep the
        /// text inside Value as "42".
        /// </summary>
        public const string Document = "<Doc xmlns=\"urn:test:doc\"><Value>42</Value></Doc>";

        /// <summary>
        /// A null envelopeId gets a fresh upper-case GUID, and a null initialEnvelopeId or
        /// processId leaves that element out. Passing an empty string for customs or body removes
        /// those elements, which the refusal tests depend on.
        /// </summary>
        public static string Create(string envelopeId = null, string initialEnvelopeId = null, string messageType = "CMN.11001",
            string softVersion = "5.21.0/3.0.8", string customs = "<edhead:ReceiverCustoms><edhead:CustomsCode>10000000</edhead:CustomsCode></edhead:ReceiverCustoms>",
            string processId = null, string body = "<env:Body>" + Document + "</env:Body>")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<env:Envelope xmlns:env=\"http://www.w3.org/2001/06/soap-envelope\" xmlns:app=\"urn:customs.ru:Envelope:ApplicationInf:1.0\" " +
                "xmlns:roi=\"urn:customs.ru:Envelope:RoutingInf:1.0\" xmlns:edhead=\"urn:customs.ru:Envelope:EDHeader:2.0\">" +
                "<env:Header>" +
                "<app:ApplicationInf><app:SoftVersion>" + softVersion + "</app:SoftVersion></app:ApplicationInf>" +
                "<roi:RoutingInf><roi:EnvelopeID>" + (envelopeId ?? Guid.NewGuid().ToString().ToUpper()) + "</roi:EnvelopeID>" +
                (initialEnvelopeId == null ? "" : "<roi:InitialEnvelopeID>" + initialEnvelopeId + "</roi:InitialEnvelopeID>") +
                "</roi:RoutingInf>" +
                "<edhead:EDHeader><edhead:MessageType>" + messageType + "</edhead:MessageType>" +
                (processId == null ? "" : "<edhead:ProccessID>" + processId + "</edhead:ProccessID>") +
                "<edhead:ParticipantID>1234567890</edhead:ParticipantID>" + customs +
                "<edhead:ExchType>1</edhead:ExchType></edhead:EDHeader>" +
                "</env:Header>" + body + "</env:Envelope>";
        }
    }
}
