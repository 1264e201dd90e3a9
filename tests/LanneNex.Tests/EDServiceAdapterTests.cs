/*
 * xUnit tests that drive EDServiceAdapter against a temporary folder given as ServiceURL, with a
 * fresh folder and adapter for each test. Every adapter event goes into a blocking queue, and the
 * handler reports failure only for CMN.REJECT messages. Next<T> waits for the next event of one
 * type and parks events of other types for later calls. Tests check both return values and what
 * the service side leaves in the folder, such as history headers with ticket results and the
 * outgoing chat files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using Xunit;

namespace LanneNex.Tests
{
    /// <summary>
    /// EDServiceAdapter against the stand-in server folder of stubs/EDServiceProxy.
    /// </summary>
    public class EDServiceAdapterTests : IDisposable
    {
        /// <summary>
        /// A unique name per test instance keeps server state from leaking between tests. Dispose
        /// removes the folder recursively.
        /// </summary>
        private readonly string _server = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lannenex-ed-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly EDServiceAdapter _adapter = new EDServiceAdapter();
        /// <summary>
        /// Events may be raised off the test thread, so the blocking queue lets the test wait for
        /// them with a timeout.
        /// </summary>
        private readonly BlockingCollection<AdapterEventArgs> _events = new BlockingCollection<AdapterEventArgs>();

        public EDServiceAdapterTests()
        {
            // This client file supplies the company name, balance and tariff that the start test
            // expects in the client info event.
            File.WriteAllText(Path.Combine(_server, "workplace.ini"), "client_name=ООО Клиент\nbalance=150.25\ntariff_type=1\n");
            // CheckPeriod 20 must reappear as the polling period in the start message, and UseSSL
            // "1" must read back as true.
            _adapter.ConfigParams = new Dictionary<string, string> { { "ServiceURL", _server }, { "UseSSL", "1" }, { "CheckPeriod", "20" } };
            // Messages of type CMN.REJECT are not handled
            _adapter.ServiceEventCaused += (sender, args) => {
                _events.Add(args);
                // Returning false marks the event as unhandled. The poll test expects that message
                // to get ticket -1 with an error text, while handled messages get ticket 0.
                return !(args is EDMessageEventArgs) || ((EDMessageEventArgs)args).Header.MessageType != "CMN.REJECT";
            };
        }

        public void Dispose()
        {
            _adapter.Stop();
            Directory.Delete(_server, true);
        }

        /// <summary>
        /// Holds events taken from the queue while waiting for another type. Next checks this list
        /// first, and the poll test inspects it alongside the queue.
        /// </summary>
        private readonly List<AdapterEventArgs> _passed = new List<AdapterEventArgs>();

        /// <summary>
        /// The next event of this type; events of other types are kept for later calls
        /// </summary>
        private T Next<T>(int seconds = 10) where T : AdapterEventArgs
        {
            // For example, if the queue holds Chat then ED, Next<ED>() parks Chat and returns ED.
            // A later Next<Chat>() returns the parked Chat without waiting.
            AdapterEventArgs args = _passed.OfType<T>().FirstOrDefault();
            if (args != null) _passed.Remove(args);
            // The timeout applies to each TryTake, so the total wait can exceed the given seconds
            // while events of other types keep arriving.
            while (args == null && _events.TryTake(out args, TimeSpan.FromSeconds(seconds)))
            {
                if (args is T) break;
                _passed.Add(args);
                args = null;
            }
            if (args == null) throw new TimeoutException(typeof(T).Name + " was not raised");
            return (T)args;
        }

        private static string Record(string server, int historyId)
        {
            // Reads the history header the service writes for a message, which is where the Ticket
            // lines end up.
            return File.ReadAllText(Path.Combine(server, "history", historyId + ".hdr"));
        }

        private EDMessageEventArgs Send(string envelopeId, string initialEnvelopeId = null)
        {
            var xd = new XmlDocument();
            xd.LoadXml(Envelopes.Create(envelopeId: envelopeId, initialEnvelopeId: initialEnvelopeId));
            var message = new EDMessageEventArgs(Encoding.UTF8.GetBytes(Envelopes.Document), EDHeader.CreateFromEnvelope(xd));
            // SendMessage fills HistoryId and SessionID into the header of the returned message,
            // and later assertions compare against them.
            Assert.True(_adapter.SendMessage(message));
            return message;
        }

        [Fact]
        public void StartRaisesClientInfoAndStartMessage()
        {
            Assert.True(_adapter.Start());

            // Start raises the client info event before its system message.
            var client = Next<ClientInfoEventArgs>().ClientInfo;
            Assert.Equal("ООО Клиент", client.CompanyName);
            Assert.Equal("150.25", client.MoneyAmount);
            Assert.Equal("Безлимитный тариф", client.Status);
            string computerCode;
            Assert.True(_adapter.GetComputerCode(out computerCode));
            Assert.Equal(computerCode, client.ComputerCode);
            Assert.Contains(_server, Next<SystemMessageEventArgs>().Msg);
            Assert.Equal(ServiceStates.Started, _adapter.State);

            // Stop releases the connection; a new start keeps the configured settings
            Assert.True(_adapter.Stop());
            // The stop message is consumed so the next system message is the one from the restart.
            Next<SystemMessageEventArgs>();
            Assert.True(_adapter.Start());
            Assert.Contains("Период опроса: 20 секунд", Next<SystemMessageEventArgs>().Msg);
            Assert.True(_adapter.UseSSL);
        }

        [Fact]
        public void PollRaisesMessagesAndChatAndSendsTickets()
        {
            // Initialize without Start lets the message be sent before polling begins.
            Assert.True(_adapter.Initialize());
            var sent = Send("E8D3F1C2-0000-4000-8000-000000000100");
            var incoming = Path.Combine(_server, "incoming");
            File.WriteAllText(Path.Combine(incoming, "1.xml"), Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000101",
                initialEnvelopeId: "E8D3F1C2-0000-4000-8000-000000000100", messageType: "CMN.11023"));
            File.WriteAllText(Path.Combine(incoming, "2.xml"), Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000102",
                messageType: "CMN.REJECT"));
            File.WriteAllText(Path.Combine(_server, "chat", "1.txt"), "Добрый день");
            Assert.True(_adapter.Start());

            // The first poll can take longer, hence the 30 second wait. The ED events are taken in
            // file-name order, so 1.xml comes before 2.xml.
            Assert.Equal("Добрый день", Next<ChatMessageEventArgs>(30).ChatMsg.Message);
            var answer = Next<EDMessageEventArgs>();
            var rejected = Next<EDMessageEventArgs>();

            Assert.Equal("CMN.11023", answer.Header.MessageType);
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000101", answer.Header.EnvelopeId);
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000100", answer.Header.InitialEnvelopeId);
            Assert.Equal("10000000", answer.Header.UserInfo.CustomsCode);
            // The reply carries the session of the envelope it answers.
            Assert.Equal(sent.Header.SessionID, answer.Header.SessionID);
            Assert.Equal(4, answer.Header.Order);
            Assert.Contains("<Value>42</Value>", Encoding.UTF8.GetString(answer.MessageBody));
            Assert.Equal(36, rejected.Header.SessionID.Length);
            // A message not linked to the sent one gets its own new session id.
            Assert.NotEqual(sent.Header.SessionID, rejected.Header.SessionID);

            // The next poll lists neither the ticketed messages nor the delivered chat message again
            File.WriteAllText(Path.Combine(incoming, "3.xml"), Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000103"));
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000103", Next<EDMessageEventArgs>(30).Header.EnvelopeId);
            // Nothing chat or ED related is pending, either parked or queued, so the earlier
            // messages were not listed a second time.
            Assert.DoesNotContain(_passed.Concat(_events), e => e is ChatMessageEventArgs || e is EDMessageEventArgs);
            Assert.Contains("Ticket=0\n", Record(_server, answer.Header.HistoryId));
            Assert.Contains("Ticket=-1\nTicketText=Ошибка обработки сообщения", Record(_server, rejected.Header.HistoryId));
        }

        [Fact]
        public void LostAndRestoredConnectionIsReported()
        {
            Assert.True(_adapter.Start());
            Next<ClientInfoEventArgs>();
            Next<SystemMessageEventArgs>();
            // Moving the folder away makes the service unreachable, and the test expects a fault
            // with code 2. Moving it back must produce the restored-connection message.
            Directory.Move(_server, _server + ".away");

            var fault = Next<FaultMessageEventArgs>(30);
            Directory.Move(_server + ".away", _server);

            Assert.Equal(2, fault.ErrorCode);
            Assert.Contains("Соединение с сервисом восстановлено", Next<SystemMessageEventArgs>(30).Msg);
        }

        [Fact]
        public void SentMessagesFormSessionHistory()
        {
            Assert.True(_adapter.Initialize());
            var first = Send("E8D3F1C2-0000-4000-8000-000000000200");
            var answer = Send("E8D3F1C2-0000-4000-8000-000000000201", initialEnvelopeId: "E8D3F1C2-0000-4000-8000-000000000200");

            // History ids in a fresh server folder count from 1 in sending order.
            Assert.Equal(1, first.Header.HistoryId);
            Assert.Equal(2, answer.Header.HistoryId);
            Assert.Equal(36, first.Header.SessionID.Length);
            Assert.Equal(first.Header.SessionID, answer.Header.SessionID);

            CALVELIASession session;
            Assert.True(_adapter.GetSessionHistory(first.Header.SessionID, out session));
            Assert.Equal(first.Header.SessionID, session.SessionID);
            Assert.Equal(new[] { "E8D3F1C2-0000-4000-8000-000000000200", "E8D3F1C2-0000-4000-8000-000000000201" },
                session.HistoryList.Select(m => m.EnvelopeID));
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000200", session.HistoryList[1].InitialEnvelopeID);
            Assert.Equal("CMN.11001", session.HistoryList[0].MessageType);

            // An unknown session returns false and also raises a fault with code 4.
            Assert.False(_adapter.GetSessionHistory(Guid.NewGuid().ToString(), out session));
            Assert.Equal(4, Next<FaultMessageEventArgs>().ErrorCode);
        }

        [Fact]
        public void ChatMessageIsStored()
        {
            Assert.True(_adapter.Initialize());

            Assert.True(_adapter.SendChatMessage(new ChatMessageEventArgs(new ChatMessage { FromType = 1, Message = "Прошу проверить" })));

            // Exactly one file is expected in chat-out, holding the message text.
            var file = Directory.GetFiles(Path.Combine(_server, "chat-out")).Single();
            Assert.Equal("Прошу проверить", File.ReadAllText(file));
        }

        [Fact]
        public void ComputerCodeIsStable()
        {
            string first, second;
            Assert.True(_adapter.GetComputerCode(out first));
            Assert.True(_adapter.GetComputerCode(out second));
            // The code must be four groups of four uppercase hexadecimal digits separated by
            // hyphens.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", first);
            Assert.Equal(first, second);
        }

        [Fact]
        public void MissingServerFolderIsRefused()
        {
            // The configuration is replaced before Initialize, pointing at a folder that does not
            // exist.
            _adapter.ConfigParams = new Dictionary<string, string> { { "ServiceURL", Path.Combine(_server, "missing") } };

            Assert.False(_adapter.Initialize());
            var fault = Next<FaultMessageEventArgs>();
            Assert.Equal(2, fault.ErrorCode);
            Assert.Contains("missing", fault.Msg);
            // After the refused Initialize the state stays NotInitialized, and sending a chat
            // message is also refused.
            Assert.Equal(ServiceStates.NotInitialized, _adapter.State);
            Assert.False(_adapter.SendChatMessage(new ChatMessageEventArgs(new ChatMessage { Message = "-" })));

            // Without a subscriber the failure is still a false result
            var unsubscribed = new EDServiceAdapter { ConfigParams = _adapter.ConfigParams };
            Assert.False(unsubscribed.Initialize());
            Assert.False(unsubscribed.SendChatMessage(new ChatMessageEventArgs(new ChatMessage { Message = "-" })));
        }
    }
}
