/*
 * Runs the RpcRepoClient against the RepoServer loaded from seed.json, through one fixture shared
 * by every test in RepoClientTests. Tests therefore see one another's writes, so each test removes
 * what it creates. Change notices from the subscriber and RPC socket events build up in concurrent
 * queues, and tests poll those queues with WaitFor. A separate test puts a bare RouterSocket in
 * place of the server to check how the client recovers when a reply never comes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetMQ;
using NetMQ.Sockets;
using Xunit;
using ZenviVio.Configuration;
using ZenviVio.DataModel;
using ZenviVio.RepoClient;
using ZenviVio.Stubs;

namespace ZenviVio.Tests
{
    /// <summary>
    /// The stand-in service with the shipped seed, and a client joined to it as the tray program
    /// joins it: addresses from run.toml, handlers hooked before Connect, which comes a moment
    /// later, as on the tray's first start.
    /// </summary>
    public sealed class RepoFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so XDG_DATA_HOME already points at
        /// the temporary folder when RepoServer starts and RepoConfig reads run.toml.
        /// </summary>
        private readonly UserFolder _user = new UserFolder();
        public RepoServer Server { get; }
        public RpcRepoClient Client { get; } = new RpcRepoClient();
        /// <summary>
        /// Gets every notice the subscriber delivers over the fixture's whole life; only
        /// ClientJoinsAgainAfterDisconnect clears it.
        /// </summary>
        public ConcurrentQueue<RepositoryChange> Changes { get; } = new ConcurrentQueue<RepositoryChange>();
        public ConcurrentQueue<ISocketMonitor.SocketEvent> RpcEvents { get; } = new ConcurrentQueue<ISocketMonitor.SocketEvent>();

        public RepoFixture()
        {
            Server = new RepoServer(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var config = new RepoConfig();
            // Nothing else writes run.toml into the fresh user folder, so these endpoints come
            // from the file the RepoServer leaves there.
            config.Load();
            Client.Initialize(config.TcpRpcAddress, config.TcpBroadcastAddress);
            // Handlers are hooked before Connect, so the first Connected event and the first
            // notices are recorded.
            Client.SubscriberHandler += Changes.Enqueue;
            Client.RpcMonitor.SocketEventHandler += RpcEvents.Enqueue;
            Thread.Sleep(200);
            Client.Connect();
            // If no notice arrives within WaitFor's window, the fixture fails and none of the
            // class's tests run.
            Assert.True(WriteUntilNoticed());
        }

        /// <summary>
        /// A subscription takes a moment to reach the publisher: write until a notice comes.
        /// </summary>
        public bool WriteUntilNoticed() => WaitFor(() => Client.Patch("/readers/2", new Reader { Card = "" }) != null && !Changes.IsEmpty);

        /// <summary>
        /// Checks the condition before each sleep, so a condition that is already true returns at
        /// once. After 50 failed checks, with 100 ms sleeps between them (about 5 seconds), it
        /// returns false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 50; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Searches the whole queue, so a matching notice left by an earlier test also counts.
        /// </summary>
        public bool Noticed(string subject, ChangeType type) => WaitFor(() => Changes.Any(c => c.Subject == subject && c.TypeOfChange == type));

        /// <summary>
        /// Closes the client before stopping the server, and deletes the user folder last.
        /// </summary>
        public void Dispose()
        {
            Client.Disconnect();
            Client.Dispose();
            Server.Dispose();
            _user.Dispose();
        }
    }

    [Collection(EnvironmentCollection.Name)]
    public class RepoClientTests : IClassFixture<RepoFixture>
    {
        private readonly RepoFixture _repo;
        private RpcRepoClient Client => _repo.Client;

        public RepoClientTests(RepoFixture repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Card 77 is created and finally deleted here, so the shared seed is left as it was.
        /// </summary>
        [Fact]
        public void CardIsCreatedReadPatchedUpdatedAndDeleted()
        {
            var created = Client.Create("/cards/77", new Card { Label = "nowa", Lcs = Lcs.Creation, Provider = "/providers/demo" });
            Assert.Equal("nowa", created.Label);

            var read = Client.Read<Card>("/cards/77");
            Assert.Equal("/cards/77", read.NodePath);
            Assert.Equal(Lcs.Creation, read.Lcs);

            // The patch carries only a label, so Provider survives it; the later Update replaces
            // the whole node, and Provider becomes null.
            Client.Patch("/cards/77", new CardLabel { Label = "zmieniona" });
            read = Client.Read<Card>("/cards/77");
            Assert.Equal("zmieniona", read.Label);
            Assert.Equal("/providers/demo", read.Provider);

            Client.Update("/cards/77", new Card { Label = "cała" });
            read = Client.Read<Card>("/cards/77");
            Assert.Equal("cała", read.Label);
            Assert.Null(read.Provider);

            Client.Delete<Card>("/cards/77");
            // Read returns null for a deleted node rather than throwing.
            Assert.Null(Client.Read<Card>("/cards/77"));
            Assert.True(_repo.Noticed("/cards/77", ChangeType.Removal));
        }

        [Fact]
        public void StoreQueriesListTheSeededNodes()
        {
            // GetNode returns the node and its child references; the seed has readers 1 and 2.
            var (_, references) = Client.GetNode("/readers");
            Assert.Equal(new[] { "1", "2" }, references.Select(r => r.Name));

            Assert.Contains(Client.GetCards(), c => c.NodePath == "/cards/1" && c.Provider == "/providers/mSzafir");
            var providers = Client.GetProviders();
            Assert.Equal(new[] { "/providers/demo", "/providers/mSzafir" }, providers.Select(p => p.NodePath));
            Assert.True(providers.Single(p => p.Name == "demo").NeedsSynchronization);
            Assert.Equal("/cards/1", Client.GetReaders().Single(r => r.NodePath == "/readers/1").Card);

            Assert.True(Client.Exists("/providers/mSzafir"));
            Assert.False(Client.Exists("/providers/missing"));
            // With readers 1 and 2 in the seed, the next free id is "3"; an unknown parent gives
            // null.
            Assert.Equal("3", Client.GetNewNodeId("/readers"));
            Assert.Null(Client.GetNewNodeId("/missing"));
        }

        [Fact]
        public void BatchIsAppliedAndBroadcastAndAFailingItemThrows()
        {
            // Both appended items are writes, so the batch is not read-only.
            var batch = Client.StartBatch();
            batch.AppendCreate("/cards/1/signatures/5", new Signature { State = State.New, Description = "faktura" });
            batch.AppendUpdate("/readers/2", new Reader { Card = "/cards/1" });
            Assert.False(batch.ReadOnly);
            Client.ExecuteBatch(batch);

            Assert.Equal("faktura", Client.Read<Signature>("/cards/1/signatures/5").Description);
            Assert.Equal("/cards/1", Client.Read<Reader>("/readers/2").Card);
            Assert.True(_repo.Noticed("/cards/1/signatures/5", ChangeType.Creation));
            Assert.True(_repo.Noticed("/readers/2", ChangeType.Update));
            // GetSignatures follows the transaction's references to the stored signatures.
            var tx = new SignTransaction { Signatures = new[] { new SignatureReference { Reference = "/cards/1/signatures/5" } } };
            Assert.Equal("faktura", Client.GetSignatures(tx).Single().Description);

            var failing = Client.StartBatch();
            failing.AppendUpdate("/readers/2", new Reader { Card = "" });
            // The missing card makes the server answer 404, and ExecuteBatch throws it as
            // JsonRpcException; the test does not check whether the reader update went through.
            failing.AppendDelete("/cards/none", new Card());
            var error = Assert.Throws<JsonRpcException>(() => Client.ExecuteBatch(failing));
            Assert.Equal(404, error.Error.Code);
            // AppendDelete returns the batch, so it can be chained. This removes signature 5, so
            // later tests see the seed again.
            Client.ExecuteBatch(Client.StartBatch().AppendDelete("/cards/1/signatures/5", new Signature()));
        }

        [Fact]
        public void RpcMonitorRaisesConnected()
        {
            // Relies on the fixture hooking the monitor before its own Connect.
            Assert.True(RepoFixture.WaitFor(() => _repo.RpcEvents.Contains(ISocketMonitor.SocketEvent.Connected)));
        }

        [Fact]
        public void ClientJoinsAgainAfterDisconnect()
        {
            Client.Disconnect();
            Client.Connect();

            // Clearing the queue makes WriteUntilNoticed wait for a fresh notice, which proves the
            // subscription was joined again.
            _repo.Changes.Clear();
            Assert.True(_repo.WriteUntilNoticed());
        }
    }

    /// <summary>
    /// A client of its own, joined while the fixture's client is not, since both would bind the
    /// same monitor endpoint.
    /// </summary>
    [Collection(EnvironmentCollection.Name)]
    public class UnansweredCallTests
    {
        [Fact]
        public async Task ReplyThatNeverComesThrowsAndTheNextCallGoesThroughOnANewSocket()
        {
            using var router = new RouterSocket();
            // A random port avoids clashing with the RepoServer's endpoints.
            var port = router.BindRandomPort("tcp://127.0.0.1");
            using var client = new RpcRepoClient();
            client.Initialize($"tcp://127.0.0.1:{port}", $"tcp://127.0.0.1:{port}");
            client.Connect();

            // The router never answers the first call, so CallRaw gives up and throws
            // RepoException.
            Assert.Throws<RepoException>(() => client.CallRaw("first"));
            // Runs on another task because the call blocks until the router replies below.
            var second = Task.Run(() => client.CallRaw("second"));
            // The router has still queued the first request, so it is read before the second.
            var unanswered = router.ReceiveMultipartMessage();
            Assert.Equal("first", unanswered.Last.ConvertToString());
            var request = router.ReceiveMultipartMessage();
            Assert.Equal("second", request.Last.ConvertToString());
            // The first frame is the routing identity, and different identities show the second
            // call used a new socket.
            Assert.NotEqual(unanswered.First.ToByteArray(), request.First.ToByteArray());
            // The reply goes to the second request's identity, followed by an empty frame and the
            // payload.
            var reply = new NetMQMessage();
            reply.Append(request.First);
            reply.AppendEmptyFrame();
            reply.Append("answer");
            router.SendMultipartMessage(reply);
            Assert.Equal("answer", await second);
        }
    }
}
