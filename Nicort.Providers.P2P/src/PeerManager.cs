/*
 * Runs one peer-to-peer node for a single board: it accepts and opens TCP sessions, relays
 * comments and product ads between them, and reports what happens through events. The constructor
 * builds a maintainer and an advertiser, plus a listener and conductor when a port is given.
 * Finished connections from maintainer or listener enter EstablishSessionWith, which records the
 * session in the shared session list and sends ENTRYPOINT and FEEDBACK. Incoming transactions
 * reach Respond, which dispatches on the command name. Call StartToListen and StartToCollaborate
 * to begin, and ShutdownAsync then WaitForShutdown to stop.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Nicort.Providers.P2P {
	/// <summary>
	/// 現在のPeerの状態やセッションを管理するクラス
	/// </summary>
	public class PeerManager: DisposableImpl {
		public event ReceiveHandler OnReceiveComment;
		public event DirectiveHandler OnReceiveDirective;
		public event ProductAdvertiseHandler OnAdvertiseProduct;
		public event SessionHandler OnEstablishingSession;
		public event SessionHandler OnDidEstablishSession;
		public event SessionHandler OnDisconnectedSession;
		public event SessionHandler OnShutdownSession;
		public event PacketFilter OnPacketIncoming;
		public event PacketFilter OnPacketOutgoing;
		public event ServerErrorHandler OnServerError;
		public event NetworkErrorHandler OnPeerNotFound;
		public event ProtocolErrorHandler OnDetectNewProtocol;
		public event HandshakeErrorHandler OnHandshakeFailed;
		public event HandshakeCompleteHandler OnHandshakeCompleted;

		public delegate void ReceiveHandler(object source, ArticleKey articleKey, Comment comment);
		public delegate void ProductAdvertiseHandler(object source, string idType, string productId, string userAssociateTag, string userScreenName, string userComment, string nodeAssociateTag, ArticleKey[] bindings, int destinationCount);
		public delegate void ServerErrorHandler(Uri url, Exception ex);
		public delegate void NetworkErrorHandler(string category);
		public delegate void ProtocolErrorHandler(Version protocolVersion);
		public delegate void HandshakeErrorHandler(IPEndPoint remote, HandshakePhase phase, string message);
		public delegate void HandshakeCompleteHandler(IPEndPoint remote, Version prot, Version prog);

		public readonly Guid PeerId = Guid.Empty;
		public readonly Service Service;
		public readonly BoardKey BoardKey;
		private readonly PeerListener listener;
		private readonly PeerConductor conductor;
		private readonly PeerMaintainer maintainer;
		private readonly PeerAdvertiser advertiser;
		private readonly List<PeerSession> sessionlist = new List<PeerSession>();
		private readonly List<IPEndPoint> entrypointlist = new List<IPEndPoint>();
		/// <summary>
		/// Static, so every PeerManager in the process shares it; entries are user tags whose ads
		/// were already forwarded, kept with a one-minute span.
		/// </summary>
		private static readonly CacheList<string> AdvUserCache = new CacheList<string>(TimeSpan.FromMinutes(1), "ADVUSER");
		/// <summary>
		/// Advertisement ids already seen by this node, with a three-minute span, so a PRODUCTADV
		/// that loops back through the mesh is dropped.
		/// </summary>
		private readonly CacheList<string> productCache = new CacheList<string>(TimeSpan.FromMinutes(3), "PRODUCT");
		/// <summary>
		/// Volatile because it is set by ShutdownAsync and read by EstablishSessionWith, which may
		/// run from connection callbacks.
		/// </summary>
		private volatile bool shutdown = false;

		static PeerManager()
		{
			// A background cache does not keep the process alive at exit.
			AdvUserCache.IsBackground = true;
		}

		public PeerManager(Guid peerId, Service service, BoardKey boardKey, int port) {
			this.PeerId = peerId;
			this.Service = service;
			this.BoardKey = boardKey;
			this.maintainer = new PeerMaintainer(this);
			this.advertiser = new PeerAdvertiser(this);
			// The maintainer is wired up in every case, so outgoing connections become sessions
			// even without a listening port.
			this.maintainer.OnEstablished += this.maintainer_OnEstablished;

			// With a port of zero or less, no listener or conductor exists: ListeningPort reports
			// -1 and StartToListen throws.
			if (port > 0) {
				this.listener = new PeerListener(this, port);
				this.conductor = new PeerConductor(this);
				this.listener.OnEstablished += this.listener_OnEstablished; 
			}
		}

		protected override void DisposeImpl()
		{
			// The listener is disposed before ShutdownAsync, so no new inbound connection is
			// accepted while sessions are being closed.
			Utility.DisposeIfNotNull(this.listener);
			this.ShutdownAsync();
			this.productCache.Dispose();
		}
		
		public string Category { get { return this.BoardKey.Name; } }
		public int ListeningPort { get { return (this.listener != null)? this.listener.ListeningPort: -1; } }
		public override string ToString() { return string.Format("pm[{0}]", this.listener); }

		public void ShutdownAsync() {
			// Set first, so EstablishSessionWith refuses sessions that finish connecting while the
			// shutdown below runs.
			this.shutdown = true;
			this.maintainer.ShutdownAsync();
			this.advertiser.ShutdownAsync();
			if (this.conductor != null) this.conductor.ShutdownAsync();
			// Iterates over a snapshot because sessions remove themselves from the list as they
			// close.
			foreach (PeerSession session in this.sessionlist.ToArrayLocked()) {
				session.ShutdownActively();
			}
		}

		/// <summary>
		/// Polls every 100 ms until every session has unregistered or five seconds have passed,
		/// whichever is first; it returns silently on timeout.
		/// </summary>
		public void WaitForShutdown() {
			DateTime begin = Chronos.UtcNow;
			while (0 < this.sessionlist.Count && (Chronos.UtcNow - begin).TotalSeconds < 5.0) Chronos.Sleep(TimeSpan.FromMilliseconds(100));
		}

		internal void FireServerError(Uri url, Exception ex) {
			if (this.OnServerError != null) this.OnServerError(url, ex);
		}

		internal void FirePeerNotFound(string category) {
			if (this.OnPeerNotFound != null) this.OnPeerNotFound(category);
		}

		internal void FireDetectNewProtocol(Version protocol) {
			if (this.OnDetectNewProtocol != null) this.OnDetectNewProtocol(protocol);
		}

		internal void FireHandshakeFailed(IPEndPoint remote, HandshakePhase phase, string message) {
			if (this.OnHandshakeFailed != null) this.OnHandshakeFailed(remote, phase, message);
		}

		internal void FireHandshakeCompleted(IPEndPoint remote, Version prot, Version prog) {
			if (this.OnHandshakeCompleted != null) this.OnHandshakeCompleted(remote, prot, prog);
		}

		internal void FireReceiveMessage(PeerSession session, ArticleKey akey, Comment comment) {
			if (this.OnReceiveComment != null) this.OnReceiveComment(session, akey, comment);
		}

		/// <summary>
		/// Duplicate endpoints are ignored, so repeated FEEDBACK from different sessions keeps one
		/// entry per address.
		/// </summary>
		internal void RegisterEntrypoint(IPEndPoint entrypoint) {
			lock (this.entrypointlist) {
				if (!this.entrypointlist.Contains(entrypoint)) this.entrypointlist.Add(entrypoint);
			}
		}

		/// <summary>
		/// Keeps only the own entry points that NetUtility.AreConnectable says the given address
		/// can reach.
		/// </summary>
		internal IPEndPoint[] GetEntryPoints(IPAddress address) {
			return this.entrypointlist.ToArrayLocked().Where(delegate(IPEndPoint e) {
				return NetUtility.AreConnectable(address, e.Address);
			}).ToArray();
		}

		internal void UnregisterPeerSession(PeerSession session) {
			// The disconnect event fires only when the session was actually in the list, so
			// calling this twice for one session raises it once.
			if (this.sessionlist.RemoveLocked(session)) {
				if (this.OnDisconnectedSession != null) this.OnDisconnectedSession(session);
			}
		}

		/// <summary>
		/// Own reachable entry points come first, followed by every node the maintainer has cached;
		/// duplicates are removed later in AdvertiseNodeInfo.
		/// </summary>
		private NodeInfo[] GetNodeInfoToAdvertise(IPAddress address) {
			return this.GetEntryPoints(address).Select(delegate(IPEndPoint e) {
				return new NodeInfo(e);
			}).Concat(this.maintainer.GetCachedNodeInfo()).ToArray();
		}

		/// <summary>
		/// Requires the constructor to have been given a positive port.
		/// </summary>
		public void StartToListen() {
			if (this.listener == null) throw new InvalidOperationException("not listening");
			this.listener.Start();
			this.conductor.Start();
		}

		public void StartToCollaborate() {
			this.maintainer.Start();
			this.advertiser.Start();
		}

		public void RegisterNode(IPEndPoint ep, DateTime time) {
			this.maintainer.RegisterNode(new NodeInfo(ep, time));
		}

		/// <summary>
		/// Errors are only logged, so a failed outbound session does not break the maintainer's
		/// callback.
		/// </summary>
		private void maintainer_OnEstablished(TcpClient connection, Version protocol, Version program, Guid peerId) {
			try {
				this.EstablishSessionWith(connection, protocol, program, peerId, false);
			} catch (Exception ex) {
				Console.WriteLine("maintainer_OnEstablished failed: {0}", ex.Message);
			}
		}

		private void listener_OnEstablished(TcpClient connection, Version protocol, Version program, Guid peerId) {
			EndPoint remoteEndPoint = connection.Client.RemoteEndPoint;
			try {
				// A null result means the node is shutting down, and no BOOST is sent then.
				PeerSession session = this.EstablishSessionWith(connection, protocol, program, peerId, true);
				if (session != null) this.BroadcastBoostingMessage(session);
			} catch (Exception ex) {
				Console.WriteLine("listener_OnEstablished error: {0} ({1} / {2})", remoteEndPoint, protocol, program);
				Console.WriteLine("PeerId: {0}", peerId);
				Console.WriteLine(ex);
			}
		}

		/// <summary>
		/// Used only for sessions accepted by the listener. Sessions below VersionToBoost get
		/// nothing; those below VersionToCrawl get "12.00", newer ones "60.00".
		/// </summary>
		private void BroadcastBoostingMessage(ISession updatedsession) {
			if (updatedsession.ProtocolVersion < Protocol.VersionToBoost) return;

			PeerSession session = (PeerSession)updatedsession;
			if (session.ProtocolVersion < Protocol.VersionToCrawl)
				session.SendNotify("BOOST", new string[] { "12.00" });
			else
				session.SendNotify("BOOST", new string[] { "60.00" });
		}

		/// <summary>
		/// The shutdown check and the list add share one lock, so a session is either refused or
		/// recorded where ShutdownAsync and ReportStatus can see it. After OnEstablishingSession,
		/// the session starts and synchronously receives ENTRYPOINT and FEEDBACK before
		/// OnDidEstablishSession fires. If any step throws, the session is disconnected,
		/// unregistered (raising OnDisconnectedSession) and the exception is rethrown to the
		/// caller.
		/// </summary>
		private PeerSession EstablishSessionWith(TcpClient client, Version protocol, Version program, Guid peerId, bool servermode) {
			PeerSession session;
			lock (this.sessionlist) {
				if (this.shutdown) return null;
				session = new PeerSession(this, client, protocol, program, peerId, servermode);
				this.sessionlist.Add(session);
			}
			if (this.OnEstablishingSession != null) this.OnEstablishingSession(session);
			try {
				session.Start();
				session.SendNotifySync(
					"ENTRYPOINT",
					this.GetEntryPoints(session.RemoteEndPoint.Address).Select(delegate(IPEndPoint e) { return NetUtility.Serialize(e); }).ToArray());
				// FEEDBACK carries the remote address as seen from this side, so a passive peer
				// can learn its own public endpoint.
				session.SendNotifySync("FEEDBACK", new string[] { NetUtility.Serialize((IPEndPoint)client.Client.RemoteEndPoint) });
				if (this.OnDidEstablishSession != null) this.OnDidEstablishSession(session);
				return session;
			} catch (Exception ex) {
				Console.WriteLine(ex);
				session.Disconnect();
				this.UnregisterPeerSession(session);
				throw;
			}
		}

		/// <summary>
		/// Sends ADVERTISE only with nodes the peer could reach, each serialized for that peer and
		/// made distinct; when nothing remains no packet is sent.
		/// </summary>
		internal void AdvertiseNodeInfo(PeerSession peer) {
			string[] piggyback = this.GetNodeInfoToAdvertise(peer.RemoteEndPoint.Address)
				.Where(delegate(NodeInfo e) { return NetUtility.AreConnectable(e.EndPoint.Address, peer.RemoteEndPoint.Address); })
				.Select(delegate(NodeInfo e) { return e.Serialize(peer); })
				.Distinct()
				.ToArray();
			if (piggyback.Length == 0) return;
			peer.SendNotify("ADVERTISE", piggyback);
		}

		internal void RelayMessage(PeerSession sender, ArticleKey akey, int number, DateTime time, string[] body, string[] data) {
			// Callers must pass UTC; BROADCAST parsing marks the parsed time as UTC before calling
			// here.
			if (time.Kind != DateTimeKind.Utc) throw new ArgumentException("time.Kind is not UTC", "time");
			CommentType type = this.Service.CheckCommentType(number, body, data);
			// Added to whatever type the service detected, marking the comment as received by
			// direct peer broadcast.
			type |= CommentType.T512_IsBroadcastDirect;
			Comment comment = new Comment(number, time, body, data, type);
			this.FireReceiveMessage(sender, akey, comment);
		}
		
		/// <summary>
		/// Sessions below minimumVersion are skipped and not counted. Each other session is counted
		/// before the predicate runs; a false return stops the loop, while a throwing predicate is
		/// logged and the loop goes on. Example: sessions at versions 1, 3, 3 with minimum 2 and a
		/// predicate that always returns true give 2.
		/// </summary>
		internal int ForEachSession(Version minimumVersion, Func<PeerSession, bool> predicator) {
			PeerSession[] list = this.sessionlist.ToArrayLocked();
			int matchedCount = 0;
			foreach (PeerSession session in list) {
				if (session.ProtocolVersion < minimumVersion) continue;
				matchedCount++;
				try {
					if (!predicator(session)) break;
				} catch (Exception ex) {
					Console.Error.WriteLine("Predicator Failed: {0}", session);
					Console.Error.WriteLine(ex.ToString());
				}
			}
			return matchedCount;
		}
		
		public void Broadcast(object sender, ArticleKey articleKey, Comment comment) {
			DateTime postTime = comment.Time;
			// Only UTC times are accepted, because the newest format sends postTime serialized as
			// is.
			if (postTime.Kind != DateTimeKind.Utc) throw new ArgumentException("comment.Time.Kind is not UTC", "comment");
			// Filled lazily by the first session old enough to need it, then reused for the rest.
			CommentContents commentContents = null;
			foreach (PeerSession session in this.sessionlist.ToArrayLocked()) {
				// The session the comment came from is not sent it back.
				if (session == sender) continue;

				string received = ConvertFromLocationId(session, articleKey);
				// Newer protocols keep the body lines separated by newlines; older ones expect the
				// "<nicort:br/>" marker instead.
				string lines = (session.ProtocolVersion >= Protocol.VersionToEncodeContents)? string.Join(Environment.NewLine, comment.Body): string.Join("<nicort:br/>", comment.Body);

				// Four wire formats by version: raw data with time; the exact
				// VersionToSendRawDataOld, raw data without time; otherwise extracted fields,
				// either the full set or number, time and lines only.
				if (session.ProtocolVersion >= Protocol.VersionToSendRawData) {
					session.SendNotify("BROADCAST",
						received,
						comment.Number.ToString(),
						Utility.Serialize(postTime),
						lines,
						string.Join(Environment.NewLine, comment.Data));
				} else if (session.ProtocolVersion == Protocol.VersionToSendRawDataOld ) {
					session.SendNotify("BROADCAST", 
						received,
						comment.Number.ToString(),
						lines,
						string.Join(Environment.NewLine, comment.Data));
				} else {
					if (commentContents == null) commentContents = this.Service.ExtractCommentContents(comment);
					// When the extracted contents carry no time, old-protocol sessions get nothing
					// for this comment.
					if (commentContents.Time != null) {
						if (session.ProtocolVersion >= Protocol.VersionToSendFullFields) {
							session.SendNotify("BROADCAST",
								received,
								commentContents.Number.ToString(),
								Utility.Serialize(commentContents.Time.Value.ToUniversalTime()),
								lines,
								commentContents.Author,
								commentContents.Trip,
								commentContents.Mail,
								commentContents.Hash);
						} else {
							session.SendNotify("BROADCAST",
								received,
								commentContents.Number.ToString(),
								Utility.Serialize(commentContents.Time.Value.ToUniversalTime()),
								lines);
						}
					}
				}
			}
		}

		public void Subscribe(ArticleKey[] subscriptions) {
			// Keys are sent in their ToString form; receivers rebuild them with ArticleKey.Parse
			// in the SUBSCRIBE branch of Respond.
			string[] list = subscriptions.Select(delegate(ArticleKey item) { return item.ToString(); }).ToArray();
			this.ForEachSession(Protocol.VersionToSubscribeArticle, delegate(PeerSession session) {
				// Passive sessions are skipped but still counted, and returning true keeps the
				// loop going over all sessions.
				if (!session.Passive) session.SendNotify("SUBSCRIBE", list);
				return true;
			});
		}

		/// <summary>
		/// Read from the application settings when the manager is built, and sent as the node tag
		/// in every PRODUCTADV this node originates or forwards.
		/// </summary>
		public string NodeAssociateTag = ConfigurationSettings.AppSettings["AmazonAssociateTag"];

		public int AdvertiseProduct(string idType, string productId, string associateTag, string screenName, string comment, ArticleKey[] bindingArticles) {
			// A fresh id per ad lets every receiving node drop repeats through its productCache.
			string advertiseId = Guid.NewGuid().ToString();
			return this.AdvertiseProduct(advertiseId, idType, productId, associateTag, screenName, comment, bindingArticles, null);
		}

		/// <summary>
		/// Sends to every session at or above VersionToAdvertiseProduct except transferringSession.
		/// The returned count comes from ForEachSession, so it includes transferringSession when
		/// that session is new enough.
		/// </summary>
		private int AdvertiseProduct(string advId, string idType, string productId, string associateTag, string screenName, string comment, ArticleKey[] bindingArticles, ISession transferringSession) {			
			string bindings = string.Join(",", bindingArticles.Select(delegate(ArticleKey key) { return key.Name; }).ToArray());
			int count = this.ForEachSession(Protocol.VersionToAdvertiseProduct, delegate(PeerSession session) {
				if (session == transferringSession) return true;
				session.SendNotify("PRODUCTADV", advId, idType, productId, associateTag, this.NodeAssociateTag, bindings, screenName, comment);
				return true;
			});
			return count;
		}

		internal void Respond(PeerSession session, Transaction tr) {
			// Matching is on the upper-cased command, so command case does not matter.
			switch (tr.Command.ToUpper()) {
			case "WHO":
				// Interlocked keeps the counters correct if several sessions respond at the same
				// time.
				Interlocked.Increment(ref this.perf_recv_who);
				session.SendNotify("IAM", Assembly.GetEntryAssembly().FullName);
				break;
			case "BYE":
				Interlocked.Increment(ref this.perf_recv_bye);
				Console.WriteLine("RECV BYE: {0}", session.RemoteEndPoint);
				// Listeners are told before the session is shut down passively.
				if (this.OnShutdownSession != null) this.OnShutdownSession(session);
				session.ShutdownPassively();
				break;
			case "BROADCAST": {
				Interlocked.Increment(ref this.perf_recv_broadcast);
				ArticleKey akey = ConvertToArticleKey(session, tr.RequestData[0]);
				// The number is parsed before the version check, so a malformed number throws even
				// for sessions that are then ignored.
				int number = Int32.Parse(tr.RequestData[1]);
				// Broadcasts from sessions below VersionToCrawl are dropped without being relayed.
				if (session.ProtocolVersion < Protocol.VersionToCrawl) break;
				// Example: "2010/01/02 03:04:05.6" parses, since FFF allows zero to three fraction
				// digits; the result is then marked as UTC.
				DateTime time = DateTime.ParseExact(tr.RequestData[2], "yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
				time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
				string[] lines = tr.RequestData[3].Split(SEPARATOR_NEW, StringSplitOptions.None);
				string[] data = tr.RequestData[4].Split(SEPARATOR_NEW, StringSplitOptions.None);
				this.RelayMessage(session, akey, number, time, lines, data);
				break;
			}
			case "ADVERTISE": {
				Interlocked.Increment(ref this.perf_recv_advertise);
				// Each item is parsed with the sender's protocol version, because the node
				// serialization differs between versions.
				foreach (string item in tr.RequestData) {
					this.maintainer.RegisterNode(NodeInfo.Parse(item, session.ProtocolVersion));
				}
				break;
			}
			case "INTRODUCE":
				Interlocked.Increment(ref this.perf_recv_introduce);
				this.AdvertiseNodeInfo(session);
				break;
			case "ENTRYPOINT":
				Interlocked.Increment(ref this.perf_recv_entrypoint);
				// Entries that GetEndPoint cannot turn into an endpoint are dropped rather than
				// failing the whole list.
				session.EntryPointList = tr.RequestData.Select(delegate(string e) { return NetUtility.GetEndPoint(e, false); }).Where(delegate(IPEndPoint e) { return e != null; }).ToArray();
				break;
			case "FEEDBACK":
				Interlocked.Increment(ref this.perf_recv_feedback);
				// Only passive sessions accept FEEDBACK; the address it carries becomes one of
				// this node's entry points.
				if (!session.Passive) break;
				if (tr.RequestData == null || tr.RequestData.Length < 1) break;
				IPEndPoint feedbackEndPoint = NetUtility.GetEndPoint(tr.RequestData[0], false);
				if (feedbackEndPoint == null) break;
				this.RegisterEntrypoint(feedbackEndPoint);
				break;
			case "SUBSCRIBE": {
				ArticleKey[] entries = tr.RequestData.Select(delegate(string item) { return ArticleKey.Parse(item); }).ToArray();
				this.conductor.UpdateSubscriptions(session, entries);
				break;
			}
			case "PRODUCTADV": {
				string advId = tr.RequestData[0];
				string idType = tr.RequestData[1];
				string productId = tr.RequestData[2];
				string userAssociateTag = tr.RequestData[3];
				string nodeAssociateTag = tr.RequestData[4];
				// The bindings field is a comma list of article names, rebuilt as keys on this
				// manager's board.
				string[] bindingValues = tr.RequestData[5].Split(',');
				ArticleKey[] bindings = bindingValues.Select(delegate(string value) { return new ArticleKey(this.BoardKey, value); }).ToArray();
				string userScreenName = tr.RequestData[6].Trim();
				string userComment = tr.RequestData[7].Trim();

				// A repeated advertisement id ends handling here: it is neither forwarded nor
				// reported.
				if (!this.productCache.Add(advId)) break;
				int fwdCount = 0;
				// Ads without a user tag are always forwarded; tagged ones are forwarded only when
				// the shared AdvUserCache accepts the tag.
				if (string.IsNullOrEmpty(userAssociateTag) || AdvUserCache.Add(userAssociateTag, false)) fwdCount = this.AdvertiseProduct(advId, idType, productId, userAssociateTag, userScreenName, userComment, bindings, session);
				// Removes the sending session from the count, since ForEachSession counted it even
				// though it was skipped. Example: the sender and two other eligible sessions give
				// 3, reported as 2.
				if (fwdCount > 0) fwdCount--;
				if (this.OnAdvertiseProduct != null) this.OnAdvertiseProduct(session, idType, productId, userAssociateTag, userScreenName, userComment, nodeAssociateTag, bindings, fwdCount);
				break;
			}
			case "CONFIGURE":
				break;
			default:
				// A handler returning true marks the command as handled; otherwise the command is
				// logged and counted as unknown.
				if (this.OnReceiveDirective == null || !this.OnReceiveDirective(session, tr.Command, tr.RequestData)) {
					Interlocked.Increment(ref this.perf_recv_other);
					Console.Error.WriteLine("Unknown command: {0}", tr.Command);
				}
				break;
			}
		}

		private static readonly string[] SEPARATOR_NEW = new string[] { Environment.NewLine };
		private static readonly string[] SEPARATOR_OLD = new string[] { Environment.NewLine, "<nicort:br/>" };

		/// <summary>
		/// Old protocols expect a path form: a permanent URL path "/news/123" splits into "",
		/// "news", "123" and becomes "news/123.dat". Any other shape throws FormatException.
		/// </summary>
		internal static string ConvertFromLocationId(PeerSession session, ArticleKey locationId) {
			if (session.ProtocolVersion >= Protocol.VersionToUseLocationId)
				return locationId.ToString();

			string[] parts = locationId.PermanentUrl.AbsolutePath.Split(new char[] { '/' });
			if (parts.Length != 3) throw new FormatException();
			if (parts[0].Length > 0) throw new FormatException();
			return string.Format("{0}/{1}.dat", parts[1], parts[2]);
		}

		/// <summary>
		/// The reverse of ConvertFromLocationId for old protocols: "news/123.dat" loses ".dat" and
		/// is parsed as a URL on the fixed host.
		/// </summary>
		internal static ArticleKey ConvertToArticleKey(PeerSession session, string receivedLocation) {
			if (session.ProtocolVersion >= Protocol.VersionToUseLocationId) {
				return ArticleKey.Parse(receivedLocation);
			}
			if (receivedLocation.EndsWith(".dat")) receivedLocation = receivedLocation.Substring(0, receivedLocation.Length - 4);
			return ArticleKey.Parse(string.Format("http://2ch.net/{0}", receivedLocation));
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			// Keys are numbered from 1; "P" marks a passive connection and "A" an active one.
			int sessionCount = 1;
			foreach (PeerSession session in this.sessionlist.ToArrayLocked()) {
				dict["p2p:node#" + sessionCount++] = session + " " + session.ProtocolVersion + "/" + session.ProgramVersion + " (" + (session.PassiveConnection ? "P" : "A") + ")";
			}
			sessionCount = 1;
			foreach (IPEndPoint ep in this.entrypointlist.ToArrayLocked()) {
				dict["p2p:ep#" + sessionCount++] = NetUtility.Serialize(ep);
			}
			if (this.listener != null) this.listener.ReportStatus(dict);
			if (this.conductor != null) this.conductor.ReportStatus(dict);
			if (this.maintainer != null) this.maintainer.ReportStatus(dict);
		}

		internal PeerSession[] GetSessionList() {
			return this.sessionlist.ToArrayLocked();
		}

		internal void FirePacketIncoming(PeerSession session, int tid, string command, string[] lines) {
			if (this.OnPacketIncoming != null) this.OnPacketIncoming(session, tid, command, lines);
		}

		internal void FirePacketOutgoing(PeerSession session, int tid, string command, string[] lines) {
			if (this.OnPacketOutgoing != null) this.OnPacketOutgoing(session, tid, command, lines);
		}

		/// <summary>
		/// Exposes the same snapshot as GetSessionList through the public interface type.
		/// </summary>
		public ISession[] GetSessions() {
			return this.GetSessionList();
		}

		public void ConnectPeer(int port) {
			// Always dials the loopback address, so this reaches only peers on the same machine.
			this.maintainer.ConnectPeer(IPAddress.Loopback, port);
		}

		// performance counters
		int perf_recv_who;								// check node identity
		int perf_recv_bye;								// someone has shutdown a peer
		int perf_recv_broadcast;					// an article broadcasted
		int perf_recv_advertise;					// an advertiser spread an infomation
		int perf_recv_introduce;					// a remote peer asked me to update an information what I have
		int perf_recv_entrypoint;					// a remote peer declared its collaborating port
		int perf_recv_feedback;						// a remote peer show me my address as it sees
		int perf_recv_other;							// unknown commands what we can't handle

		private static readonly Version VersionToBeSigned = new Version(2, 12, 3389, 33601);
	}
}
