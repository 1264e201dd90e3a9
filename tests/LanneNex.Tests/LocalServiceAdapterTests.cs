/*
 * Runs LocalServiceAdapter against a temporary folder with "in" and "out" subfolders that is
 * created separately for each test instance. The adapter reads envelope files from OutputDir, and
 * SendMessage writes files into InputDir. Every event the adapter raises is queued by the handler,
 * and Next<T> takes events from that queue in order. The handler's return value comes from
 * _handled, which decides whether the adapter removes a file it has read. Dispose stops the
 * adapter and then deletes the whole folder tree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using Xunit;

namespace LanneNex.Tests
{
    public class LocalServiceAdapterTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each test instance its own folder, so repeated or parallel
        /// runs never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "lannenex-local-" + Guid.NewGuid().ToString("N"));
        private readonly string _input;
        private readonly string _output;
        private readonly LocalServiceAdapter _adapter = new LocalServiceAdapter();
        private readonly BlockingCollection<AdapterEventArgs> _events = new BlockingCollection<AdapterEventArgs>();
        /// <summary>
        /// This is the value the handler returns, and it is read each time an event is raised.
        /// EnvelopeFromOutputDirIsRaised sets it to false to check that the file stays in place.
        /// </summary>
        private bool _handled = true;

        public LocalServiceAdapterTests()
        {
            _input = Directory.CreateDirectory(Path.Combine(_root, "in")).FullName;
            _output = Directory.CreateDirectory(Path.Combine(_root, "out")).FullName;
            // These keys must be in place before Initialize is called.
            // InitializeRefusesMissingFolder overwrites one of them before it calls Initialize.
            _adapter.ConfigParams = new Dictionary<string, string> { { "InputDir", _input }, { "OutputDir", _output }, { "CheckPeriod", "5" } };
            _adapter.ServiceEventCaused += (sender, args) => { _events.Add(args); return _handled; };
        }

        public void Dispose()
        {
            // The adapter is stopped first, so it no longer watches the folders while the tree and
            // its contents are deleted.
            _adapter.Stop();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Each TryTake waits up to 20 seconds, and events of other types are dropped. A test must
        /// therefore ask for events in the order they are raised. If 20 seconds pass with no event
        /// at all, a TimeoutException is thrown.
        /// </summary>
        private T Next<T>() where T : AdapterEventArgs
        {
            AdapterEventArgs args;
            while (_events.TryTake(out args, TimeSpan.FromSeconds(20)))
            {
                if (args is T) return (T)args;
            }
            throw new TimeoutException(typeof(T).Name + " was not raised");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EnvelopeFromOutputDirIsRaised(bool handled)
        {
            _handled = handled;
            Assert.True(_adapter.Initialize());
            Assert.True(_adapter.Start());
            var file = Path.Combine(_output, "outgoing.xml");
            File.WriteAllText(file, Envelopes.Create(envelopeId: "E8D3F1C2-0000-4000-8000-000000000010", messageType: "CMN.13010"));

            var message = Next<EDMessageEventArgs>();
            _adapter.Stop();

            Assert.Equal("CMN.13010", message.Header.MessageType);
            Assert.Equal("E8D3F1C2-0000-4000-8000-000000000010", message.Header.EnvelopeId);
            // A message read from a file reports Order 0.
            Assert.Equal(0, message.Header.Order);
            Assert.Contains("<Value>42</Value>", Encoding.UTF8.GetString(message.MessageBody));
            Assert.StartsWith("<Doc", Encoding.UTF8.GetString(message.MessageBody));
            // When handled is true, this polls for up to 5000 ms until the file is gone. When it
            // is false, File.Exists(file) != false holds at once because the file is still there.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(file) != handled, 5000));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BrokenFileGoesToTrash(bool nameTaken)
        {
            // The trash folder exists before Start. When nameTaken is true it already holds a
            // broken.xml, so the rejected file must be stored under another name, and both
            // contents are expected below.
            var trash = Directory.CreateDirectory(Path.Combine(_output, "trash")).FullName;
            if (nameTaken)
                File.WriteAllText(Path.Combine(trash, "broken.xml"), "<Earlier/>");
            Assert.True(_adapter.Initialize());
            Assert.True(_adapter.Start());
            File.WriteAllText(Path.Combine(_output, "broken.xml"), "<NotAnEnvelope/>");

            // The events are taken in the order they are raised: first the fault, then the file
            // leaves the output folder, then a system message.
            var fault = Next<FaultMessageEventArgs>();
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(_output, "broken.xml")), 5000));
            Next<SystemMessageEventArgs>();

            Assert.Contains("broken.xml", fault.Msg);
            Assert.IsType<ApplicationException>(fault.InnerException);
            Assert.Equal(nameTaken ? new[] { "<Earlier/>", "<NotAnEnvelope/>" } : new[] { "<NotAnEnvelope/>" },
                Directory.GetFiles(trash).Select(File.ReadAllText).OrderBy(text => text));
        }

        [Fact]
        public void MessageIsWrittenIntoInputDir()
        {
            Assert.True(_adapter.Initialize());
            var header = new EDHeader { MessageType = "CMN.11001", EnvelopeId = "ENV-1", Order = 4 };
            var message = new EDMessageEventArgs(Encoding.UTF8.GetBytes(Envelopes.Document), header);

            // The file name must match this pattern: the type without its dot, six two-digit
            // groups, "001", and then the envelope id.
            Assert.True(_adapter.SendMessage(message));

            var file = Directory.GetFiles(_input).Single();
            Assert.Equal(Envelopes.Document, File.ReadAllText(file));
            Assert.Matches(@"^CMN11001-\d\d-\d\d-\d\d-\d\d-\d\d-\d\d-001-ENV-1\.xml$", Path.GetFileName(file));
            // The adapter records the path it wrote in message.Params["fileName"].
            Assert.Equal(Path.GetFileName(file), Path.GetFileName((string)message.Params["fileName"]));

            // An empty body makes SendMessage return false and raise a fault whose text contains
            // the message type.
            Assert.False(_adapter.SendMessage(new EDMessageEventArgs(new byte[0], header)));
            Assert.Contains("CMN.11001", Next<FaultMessageEventArgs>().Msg);
        }

        [Theory]
        [InlineData("InputDir")]
        [InlineData("OutputDir")]
        public void InitializeRefusesMissingFolder(string key)
        {
            // The key points to a folder that was never created. Initialize must fail, report
            // ErrorCode -1 and leave the state at NotInitialized.
            _adapter.ConfigParams[key] = Path.Combine(_root, "missing");

            Assert.False(_adapter.Initialize());
            Assert.Equal(-1, Next<FaultMessageEventArgs>().ErrorCode);
            Assert.Equal(ServiceStates.NotInitialized, _adapter.State);
        }
    }
}
