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

        public LabCentralAPITests()
        {
            host = msg => api.iViewSysAPIRespW("echo:" + msg);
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
        public void BadLength_ClientIsDroppedAndNextClientServed()
        {
            string reply;
            using (LabViewPipeClient bad = StartConnectAndAsk("before", out reply))
            {
                bad.WriteCount(-1);
                Assert.Throws<EndOfStreamException>(() => Bounded(bad.ReadReply));
            }
            using (StartConnectAndAsk("after", out reply))
            {
                Assert.Equal("echo:after", reply);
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
            using (StartConnectAndAsk("again", out reply))
            {
                Assert.Equal("echo:again", reply);
            }
        }
    }
}
