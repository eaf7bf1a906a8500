/*
 * Runs several PeerManager instances in one process on loopback, each bound to the 2ch.net
 * service, a board category and a free port. Start creates a manager and makes it listen.
 * Connected adds a manager and waits until each side lists the other as a session. WaitFor polls a
 * condition every 50 ms and fails the test after 10 seconds. Every manager is kept in a list that
 * Dispose, called by xUnit after each test, disposes. The tests watch events and ReportStatus keys
 * to check handshakes, broadcasts, subscriptions, node discovery, advertisements and directives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Nicort.Providers;
using Nicort.Providers.P2P;
using Xunit;

namespace Nicort.Tests {
	public class PeerTests : IDisposable {
		readonly List<PeerManager> managers = new List<PeerManager>();

		PeerManager Start(string category) {
			Service service = ProvidersTests.ServiceOf("2ch.net");
			PeerManager manager = new PeerManager(Guid.NewGuid(), service, new BoardKey(service, category), SitesTests.FreePort());
			managers.Add(manager);
			manager.StartToListen();
			return manager;
		}

		// a new manager with a session to the given one, up on both sides
		PeerManager Connected(PeerManager to) {
			PeerManager manager = Start(to.Category);
			manager.ConnectPeer(to.ListeningPort);
			// Both directions are awaited because each side brings its session up on its own, and
			// tests use both right away.
			WaitFor(delegate() { return HasSession(to, manager) && HasSession(manager, to); });
			return manager;
		}

		static bool HasSession(PeerManager manager, PeerManager with) {
			// Sessions are matched by the remote PeerId, not by endpoint.
			return manager.GetSessions().Any(delegate(ISession s) { return s.PeerId == with.PeerId; });
		}

		static Dictionary<string, string> Status(PeerManager manager) {
			Dictionary<string, string> dict = new Dictionary<string, string>();
			manager.ReportStatus(dict);
			return dict;
		}

		static void WaitFor(Func<bool> condition) {
			DateTime end = DateTime.UtcNow.AddSeconds(10);
			while (!condition()) {
				Assert.True(DateTime.UtcNow < end, "timed out");
				Thread.Sleep(50);
			}
		}

		public void Dispose() {
			foreach (PeerManager manager in managers)
				manager.Dispose();
		}

		[Fact]
		public void PeersOfOneCategoryOpenSessionsAndOthersAreRefused() {
			PeerManager a = Start("news");
			PeerManager b = Start("news");
			Version completed = null;
			string boost = null;
			b.OnHandshakeCompleted += delegate(IPEndPoint remote, Version prot, Version prog) { completed = prot; };
			b.OnPacketIncoming += delegate(ISession s, int tid, string command, string[] lines) { if (command == "BOOST") boost = lines[0]; };
			b.ConnectPeer(a.ListeningPort);
			WaitFor(delegate() { return HasSession(a, b) && boost != null; });
			// b, the connecting side, reports protocol 1.4. a accepted the connection, so its
			// session is passive and b's is not.
			Assert.Equal(new Version(1, 4), completed);
			Assert.True(a.GetSessions()[0].PassiveConnection);
			Assert.False(b.GetSessions()[0].PassiveConnection);
			Assert.Equal("60.00", boost);
			// Status keys are numbered from #1, and the endpoint entry can appear after the
			// session does, so it is awaited.
			WaitFor(delegate() { return Status(a).ContainsKey("p2p:ep#1"); });
			Assert.Equal("127.0.0.1:" + a.ListeningPort, Status(a)["p2p:ep#1"]);
			Assert.StartsWith("127.0.0.1:", Status(a)["p2p:node#1"]);

			PeerManager other = Start("sports");
			HandshakePhase? failed = null;
			other.OnHandshakeFailed += delegate(IPEndPoint remote, HandshakePhase phase, string message) { failed = phase; };
			other.ConnectPeer(a.ListeningPort);
			// This is checked with no wait, so the test needs ConnectPeer to have raised
			// OnHandshakeFailed with the Category phase before it returns.
			Assert.Equal(HandshakePhase.Category, failed);
			Assert.Empty(other.GetSessions());
		}

		[Fact]
		public void BroadcastArrivesAsTheSameCommentFlaggedDirect() {
			PeerManager a = Start("news");
			PeerManager b = Connected(a);
			ArticleKey key = new ArticleKey(a.BoardKey, "1234567890");
			Comment sent = new Comment(5, new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc), new string[] { "一行目", "二行目" }, new string[] { "名無し", "sage", "2024/01/02 ID:abc" }, CommentType.Normal);
			ArticleKey receivedKey = null;
			Comment received = null;
			b.OnReceiveComment += delegate(object source, ArticleKey k, Comment c) { receivedKey = k; received = c; };
			a.Broadcast(null, key, sent);
			WaitFor(delegate() { return received != null; });
			Assert.Equal(key.ToString(), receivedKey.ToString());
			Assert.Equal(5, received.Number);
			Assert.Equal(sent.Time, received.Time);
			Assert.Equal(sent.Body, received.Body);
			Assert.Equal(sent.Data, received.Data);
			// Masking with the flag lets other type bits be set as well.
			Assert.Equal(CommentType.T512_IsBroadcastDirect, received.Type & CommentType.T512_IsBroadcastDirect);

			// a peer whose regional settings use other date and time separators
			CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			culture.DateTimeFormat.DateSeparator = "-";
			culture.DateTimeFormat.TimeSeparator = ".";
			CultureInfo saved = CultureInfo.CurrentCulture;
			// The culture is switched only around the send, so the sender formats under "-" and
			// "." separators. The exact Time match below then shows that what is sent does not
			// depend on the sender's culture.
			CultureInfo.CurrentCulture = culture;
			try {
				a.Broadcast(null, key, new Comment(6, sent.Time, sent.Body, sent.Data, CommentType.Normal));
			} finally {
				CultureInfo.CurrentCulture = saved;
			}
			// received is replaced by the second comment, so waiting for number 6 skips the first
			// delivery.
			WaitFor(delegate() { return received.Number == 6; });
			Assert.Equal(sent.Time, received.Time);
		}

		[Fact]
		public void SubscriptionsShowInTheListenersStatus() {
			PeerManager a = Start("news");
			PeerManager b = Connected(a);
			ArticleKey key = new ArticleKey(a.BoardKey, "1234567890");
			b.Subscribe(new ArticleKey[] { key });
			WaitFor(delegate() { return Status(a).ContainsKey("p2p:sub#1"); });
			// The listener's status value ends with a space and the subscribed key.
			Assert.EndsWith(" " + key, Status(a)["p2p:sub#1"]);
		}

		[Fact]
		public void KnownNodesSpreadAndAreConnected() {
			PeerManager a = Start("news");
			PeerManager b = Connected(a);
			PeerManager c = Connected(b);
			// a never collaborates, so c can only reach a through what it learns from b.
			b.StartToCollaborate();
			c.StartToCollaborate();
			WaitFor(delegate() { return HasSession(c, a); });

			PeerManager d = Start("news");
			// d is told of a's endpoint only through RegisterNode and has no session beforehand.
			d.RegisterNode(new IPEndPoint(IPAddress.Loopback, a.ListeningPort), DateTime.UtcNow);
			d.StartToCollaborate();
			WaitFor(delegate() { return HasSession(d, a); });

			PeerManager lonely = Start("news");
			string notFound = null;
			lonely.OnPeerNotFound += delegate(string category) { notFound = category; };
			lonely.StartToCollaborate();
			// A manager with no known nodes raises OnPeerNotFound with its category.
			WaitFor(delegate() { return notFound == "news"; });
		}

		[Fact]
		public void ProductAdvertisementReachesTheOtherSideOnce() {
			PeerManager a = Start("news");
			PeerManager b = Connected(a);
			int count = 0;
			string seen = null;
			a.OnAdvertiseProduct += delegate(object source, string idType, string productId, string userTag, string name, string comment, string nodeTag, ArticleKey[] bindings, int destinations) {
				// The handler is raised off the test thread, hence Interlocked for the count.
				Interlocked.Increment(ref count);
				seen = productId + " " + name + " " + comment + " " + bindings[0];
			};
			Assert.Equal(1, b.AdvertiseProduct("ASIN", "B000000001", "", "user", "good one", new ArticleKey[] { new ArticleKey(a.BoardKey, "123") }));
			WaitFor(delegate() { return count == 1; });
			// The extra half second lets a duplicate delivery show up before the count is checked
			// again.
			Thread.Sleep(500);
			Assert.Equal(1, count);
			Assert.Equal("B000000001 user good one http://2ch.net/news/123", seen);
		}

		[Fact]
		public void WhoIsAnsweredOtherCommandsGoToTheHostAndByeEndsSessions() {
			PeerManager a = Start("news");
			PeerManager b = Connected(a);
			string iam = null, directive = null;
			bool bye = false;
			b.OnPacketIncoming += delegate(ISession s, int tid, string command, string[] lines) { if (command == "IAM") iam = lines[0]; };
			a.OnReceiveDirective += delegate(ISession s, string command, string[] lines) { directive = command + " " + lines[0]; return true; };
			a.OnShutdownSession += delegate(ISession s) { bye = true; };
			PeerSession session = (PeerSession)b.GetSessions()[0];
			// WHO is answered by an IAM packet carrying the entry assembly's full name. HELLO gets
			// no built-in answer and reaches a's OnReceiveDirective.
			session.SendNotify("WHO");
			session.SendNotify("HELLO", "world");
			WaitFor(delegate() { return iam != null && directive != null; });
			Assert.Equal(Assembly.GetEntryAssembly().FullName, iam);
			Assert.Equal("HELLO world", directive);

			// Shutting down b must clear the sessions on both sides and raise OnShutdownSession on
			// a.
			b.ShutdownAsync();
			WaitFor(delegate() { return a.GetSessions().Length == 0 && b.GetSessions().Length == 0; });
			Assert.True(bye);
		}
	}
}
