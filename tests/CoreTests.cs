/*
 * Checks the core plumbing on its own: the secure pipe carries typed values and reports whether
 * delivery succeeded, and the event aggregator hands a published payload to its subscriber.
 */
namespace IXVEVO.Omen.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Common.Events;
    using IXVEVO.Omen.Core.Common.Events.Mediator;
    using IXVEVO.Omen.Core.Common.JSON;
    using IXVEVO.Omen.Core.Common.PipeUtility;
    using Xunit;

    public class CoreTests
    {
        [Fact]
        public async Task PipeDeliversEachMessageWithItsType()
        {
            var pipeName = "IXVEVO.Omen.Tests." + Guid.NewGuid().ToString("N");
            var received = new ConcurrentQueue<object>();
            new SecurePipeServerV2(pipeName, received.Enqueue, isSystemPermission: false, 3).StartServer();

            // SendMsgAsync returns true once a server took the message; each send uses its own
            // client.
            Assert.True(await new SecurePipeClient(pipeName).SendMsgAsync(42));
            Assert.True(await new SecurePipeClient(pipeName).SendMsgAsync("remote-id"));

            Assert.True(TestEnvironment.WaitFor(() => received.Count == 2));
            Assert.Contains(42, received.OfType<int>());
            Assert.Contains("remote-id", received.OfType<string>());
            // A message whose Type names System.Uri is expected to throw on deserializing, while
            // the int and the string above go through.
            Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => PipeMessage.Deserialize("{\"Type\": \"System.Uri, System.Private.Uri\", \"Value\": \"http://localhost/\"}"));
        }

        [Fact]
        public async Task PipeClientWithNoServerGivesUp()
        {
            // With no server on the name, the send returns false.
            Assert.False(await new SecurePipeClient("IXVEVO.Omen.Tests.NobodyListens").SendMsgAsync(1));
        }

        [Fact]
        public void PublishedEventReachesSubscriber()
        {
            var received = new ConcurrentQueue<string>();
            EventAggregator.GetEvent<TestEvent>().Subscribe(received.Enqueue);

            EventAggregator.GetEvent<TestEvent>().Publish("payload");

            // The check follows Publish directly, so delivery is expected before Publish returns.
            Assert.Equal(new[] { "payload" }, received);
        }

        /// <summary>
        /// Exists only to give this test its own channel in the static aggregator.
        /// </summary>
        public class TestEvent : PubSubEvent<string>
        {
        }
    }
}
