using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LCToLVCSharp.Tests
{
    // One class, so the tests never share the pipe name or the static event at the same time.
    // Each test plays the host itself: it answers every request with "echo:" and the request.
    public class LabCentralAPITests : IDisposable
    {
        private readonly LabCentralAPI api = new LabCentralAPI();
        private readonly iViewSysAPIMsgWHandler host;
        // When set, the host hands the next request to the test instead of answering it
        private volatile TaskCompletionSource<string> held;

        public LabCentralAPITests()
        {
            host = msg =>
            {
                if (held != null)
                {
                    held.SetResult(msg);
                    return;
                }
                api.iViewSysAPIRespW("echo:" + msg);
            };
            LabCentralAPI.lc_iViewSysAPIMsgW += host;
        }

        public void Dispose()
        {
            api.StopServer();
            LabCentralAPI.lc_iViewSysAPIMsgW -= host;
        }

        // Starts the server, connects and asks once. Under Mono a client that connects right
        // after a drop can land on the old socket and be reset, and StartServer does nothing
        // until a stopped loop has ended, so all three are retried for a short while.
        private LabViewPipeClient StartConnectAndAsk(string request, out string reply)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                api.StartServer();
                LabViewPipeClient client = null;
                try
                {
                    client = new LabViewPipeClient(500);
                    reply = Bounded(() => client.Ask(request));
                    return client;
                }
                catch (Exception) when (DateTime.UtcNow < deadline)
                {
                    client?.Dispose();
                    Thread.Sleep(50);
                }
            }
        }

        // Waits for the server on another thread, so a server that never answers fails the test
        // instead of hanging it.
        private static string Bounded(Func<string> wait)
        {
            Task<string> task = Task.Run(wait);
            if (Task.WhenAny(task, Task.Delay(2000)).Result != task)
            {
                throw new TimeoutException("The server did not answer");
            }
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void RoundTrip_RepliesComeBackWholeAndInOrder()
        {
            string reply;
            using (LabViewPipeClient client = StartConnectAndAsk("first request", out reply))
            {
                Assert.Equal("echo:first request", reply);
                Assert.Equal("echo:wörld – ✓", Bounded(() => client.Ask("wörld – ✓")));
            }
        }

        [Fact]
        public void BadLengthOrNoHandler_ClientIsDroppedAndNextClientServed()
        {
            string reply;
            using (LabViewPipeClient bad = StartConnectAndAsk("before", out reply))
            {
                bad.WriteCount(-1);
                Assert.Throws<EndOfStreamException>(() => Bounded(bad.ReadReply));
            }
            using (LabViewPipeClient unheard = StartConnectAndAsk("after", out reply))
            {
                Assert.Equal("echo:after", reply);
                LabCentralAPI.lc_iViewSysAPIMsgW -= host;
                Assert.Throws<EndOfStreamException>(() => Bounded(() => unheard.Ask("unheard")));
                LabCentralAPI.lc_iViewSysAPIMsgW += host;
            }
            using (StartConnectAndAsk("last", out reply))
            {
                Assert.Equal("echo:last", reply);
            }
        }

        [Fact]
        public void Stop_EndsConnectionRefusesClientsAndStartsAgain()
        {
            string reply;
            using (LabViewPipeClient client = StartConnectAndAsk("before", out reply))
            {
                api.StopServer();
                Assert.Throws<EndOfStreamException>(() => Bounded(client.ReadReply));
            }
            Assert.Throws<TimeoutException>(() => new LabViewPipeClient(500));
            using (LabViewPipeClient client = StartConnectAndAsk("again", out reply))
            {
                Assert.Equal("echo:again", reply);
                // Stopped while a request waits for the host, which then answers
                held = new TaskCompletionSource<string>();
                client.Send("pending");
                Assert.Equal("pending", Bounded(() => held.Task.Result));
                held = null;
                api.StopServer();
                api.iViewSysAPIRespW("late");
            }
            using (StartConnectAndAsk("third", out reply))
            {
                Assert.Equal("echo:third", reply);
            }
        }
    }
}
