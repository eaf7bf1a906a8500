/*
 * The parts PeerManager runs beside its sessions: the listener, the loops that find, advertise and
 * keep peers and subscriptions, the known nodes, and the helpers they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Nicort.Providers.P2P {
	/// <summary>
	/// Accepts connections on every IPv4 interface and runs each handshake on the thread pool, then
	/// raises OnEstablished for those accepted.
	/// </summary>
	internal class PeerListener : DisposableImpl {
		public event EstablishedHandler OnEstablished;
		readonly PeerManager manager;
		readonly TcpListener listener;

		public PeerListener(PeerManager manager, int port) {
			this.manager = manager;
			listener = new TcpListener(IPAddress.Any, port);
		}

		public int ListeningPort {
			// Read from the bound end point, so after Start it gives the real port even when 0 was
			// passed and the system chose one.
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public override string ToString() {
			return "port " + ListeningPort;
		}

		public void Start() {
			listener.Start();
			Thread thread = new Thread(Accept);
			thread.IsBackground = true;
			thread.Name = "listener " + ListeningPort;
			thread.Start();
		}

		void Accept() {
			try {
				while (true) {
					TcpClient client = listener.AcceptTcpClient();
					// Handshaking off the accept thread keeps one slow peer, held up to the
					// 10-second read timeout, from delaying other accepts.
					ThreadPool.QueueUserWorkItem(delegate(object state) {
						Version protocol, program;
						Guid peerId;
						if (Protocol.Handshake(manager, client, out protocol, out program, out peerId) && OnEstablished != null)
							OnEstablished(client, protocol, program, peerId);
					});
				}
			} catch (Exception) {
				// the listener was stopped
			}
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			dict["p2p:listen"] = ListeningPort.ToString();
		}

		protected override void DisposeImpl() {
			// Stopping the listener makes AcceptTcpClient throw, which ends the Accept loop.
			listener.Stop();
		}
	}

	/// <summary>
	/// A background loop that runs Work every two seconds until ShutdownAsync.
	/// </summary>
	internal abstract class PeerWorker {
		static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
		protected readonly PeerManager manager;
		/// <summary>
		/// Volatile so the loop thread sees a flag set from another thread.
		/// </summary>
		volatile bool shutdown;

		protected PeerWorker(PeerManager manager) {
			this.manager = manager;
		}

		public void Start() {
			// Work runs at once on Start, then again each Interval after the previous Work
			// returns; a Work that throws is logged and the loop carries on.
			Thread thread = new Thread(delegate() {
				while (!shutdown) {
					try {
						Work();
					} catch (Exception ex) {
						Console.Error.WriteLine("{0}: {1}", GetType().Name, ex);
					}
					Chronos.Sleep(Interval);
				}
			});
			thread.IsBackground = true;
			thread.Name = GetType().Name;
			thread.Start();
		}

		/// <summary>
		/// Only sets the flag and returns; the loop stops after the current Work and sleep, up to
		/// two seconds plus Work's own time.
		/// </summary>
		public virtual void ShutdownAsync() {
			shutdown = true;
		}

		protected abstract void Work();
	}

	/// <summary>
	/// Keeps the known nodes and connects to those that no session reaches yet.
	/// </summary>
	internal class PeerMaintainer : PeerWorker {
		public event EstablishedHandler OnEstablished;
		/// <summary>
		/// Guarded by a lock on the list itself, the same lock ToArrayLocked takes.
		/// </summary>
		readonly List<NodeInfo> nodes = new List<NodeInfo>();
		/// <summary>
		/// End points dialed within the last minute; Work adds with refresh false, so a node can be
		/// retried one minute after the first attempt whatever happened in between.
		/// </summary>
		readonly CacheList<IPEndPoint> tried = new CacheList<IPEndPoint>(TimeSpan.FromMinutes(1), "TRIED");

		public PeerMaintainer(PeerManager manager) : base(manager) {
		}

		public void RegisterNode(NodeInfo node) {
			if (node == null)
				return;
			lock (nodes) {
				// One entry per end point: registering again replaces the old entry, moving it to
				// the end with a new Time.
				nodes.RemoveAll(delegate(NodeInfo e) { return e.EndPoint.Equals(node.EndPoint); });
				nodes.Add(node);
			}
		}

		public NodeInfo[] GetCachedNodeInfo() {
			return nodes.ToArrayLocked();
		}

		/// <summary>
		/// Blocks the calling thread through connect and handshake; the node is registered only
		/// after the handshake succeeds, and Handshake has already reported and closed any failure.
		/// </summary>
		public void ConnectPeer(IPAddress address, int port) {
			IPEndPoint remote = new IPEndPoint(address, port);
			TcpClient client = new TcpClient(address.AddressFamily);
			try {
				client.Connect(remote);
			} catch (SocketException ex) {
				manager.FireHandshakeFailed(remote, HandshakePhase.Connect, ex.Message);
				client.Close();
				return;
			}
			Version protocol, program;
			Guid peerId;
			if (!Protocol.Handshake(manager, client, out protocol, out program, out peerId))
				return;
			RegisterNode(new NodeInfo(remote));
			if (OnEstablished != null)
				OnEstablished(client, protocol, program, peerId);
		}

		/// <summary>
		/// Dials at most one node per round; for example, three unreached nodes take three rounds,
		/// about six seconds. A node is skipped if the manager lists it among the entry points for
		/// its address, if a session reaches it or lists it, or if it was tried in the last minute.
		/// </summary>
		protected override void Work() {
			PeerSession[] sessions = manager.GetSessionList();
			NodeInfo[] known = GetCachedNodeInfo();
			// Fired every round while there is neither a known node nor a session.
			if (known.Length == 0 && sessions.Length == 0)
				manager.FirePeerNotFound(manager.Category);
			foreach (NodeInfo node in known) {
				IPEndPoint ep = node.EndPoint;
				if (manager.GetEntryPoints(ep.Address).Contains(ep))
					continue;
				if (sessions.Any(delegate(PeerSession s) { return s.RemoteEndPoint.Equals(ep) || s.EntryPointList.Contains(ep); }))
					continue;
				if (!tried.Add(ep, false))
					continue;
				ConnectPeer(ep.Address, ep.Port);
				break;
			}
			// Every session is sent INTRODUCE each round, whether or not a node was dialed.
			foreach (PeerSession session in sessions)
				session.SendNotify("INTRODUCE");
		}

		public override void ShutdownAsync() {
			base.ShutdownAsync();
			// Disposing the cache ends its purge thread.
			tried.Dispose();
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			int count = 1;
			foreach (NodeInfo node in GetCachedNodeInfo())
				dict["p2p:known#" + count++] = NetUtility.Serialize(node.EndPoint);
		}
	}

	internal class PeerAdvertiser : PeerWorker {
		public PeerAdvertiser(PeerManager manager) : base(manager) {
		}

		protected override void Work() {
			foreach (PeerSession session in manager.GetSessionList())
				manager.AdvertiseNodeInfo(session);
		}
	}

	/// <summary>
	/// Keeps the threads each session subscribes to, while the session lasts.
	/// </summary>
	internal class PeerConductor : PeerWorker {
		/// <summary>
		/// Keyed by session reference; a session's latest keys replace its earlier ones.
		/// </summary>
		readonly Dictionary<PeerSession, ArticleKey[]> subscriptions = new Dictionary<PeerSession, ArticleKey[]>();

		public PeerConductor(PeerManager manager) : base(manager) {
		}

		public void UpdateSubscriptions(PeerSession session, ArticleKey[] keys) {
			lock (subscriptions)
				subscriptions[session] = keys;
		}

		protected override void Work() {
			PeerSession[] sessions = manager.GetSessionList();
			lock (subscriptions) {
				// PeerSession does not override equality, so Except compares references; ToArray
				// is taken first because removing from a Dictionary while enumerating its keys
				// throws.
				foreach (PeerSession closed in subscriptions.Keys.Except(sessions).ToArray())
					subscriptions.Remove(closed);
			}
		}

		public void ReportStatus(Dictionary<string, string> dict) {
			int count = 1;
			lock (subscriptions) {
				foreach (KeyValuePair<PeerSession, ArticleKey[]> pair in subscriptions)
					dict["p2p:sub#" + count++] = pair.Key + " " + string.Join(" ", pair.Value.AsEnumerable());
			}
		}
	}

	internal class NodeInfo {
		public readonly IPEndPoint EndPoint;
		public readonly DateTime Time;

		/// <summary>
		/// Time is when this object was made, so a node read by Parse is timed at parsing.
		/// </summary>
		public NodeInfo(IPEndPoint ep) : this(ep, Chronos.UtcNow) {
		}

		public NodeInfo(IPEndPoint ep, DateTime time) {
			EndPoint = ep;
			Time = time;
		}

		public string Serialize(PeerSession peer) {
			// IPEndPoint.ToString gives "address:port", with IPv6 addresses in brackets;
			// NetUtility.GetEndPoint reads both forms back.
			return NetUtility.Serialize(EndPoint);
		}

		/// <summary>
		/// Reads Serialize back; null when it is no end point.
		/// </summary>
		public static NodeInfo Parse(string text, Version protocol) {
			IPEndPoint ep = NetUtility.GetEndPoint(text, false);
			return (ep == null) ? null : new NodeInfo(ep);
		}
	}

	internal static class NetUtility {
		public static string Serialize(IPEndPoint ep) {
			return ep.ToString();
		}

		public static IPEndPoint GetEndPoint(string text, bool throwOnError) {
			IPEndPoint ep;
			if (IPEndPoint.TryParse(text, out ep))
				return ep;
			if (throwOnError)
				throw new FormatException(text);
			return null;
		}

		/// <summary>
		/// Loopback reaches loopback alone; a private address reaches private and public ones, a public one public ones.
		/// </summary>
		public static bool AreConnectable(IPAddress from, IPAddress to) {
			// Loopback and non-loopback never connect to each other in either direction.
			if (IPAddress.IsLoopback(from) || IPAddress.IsLoopback(to))
				return IPAddress.IsLoopback(from) && IPAddress.IsLoopback(to);
			return Scope(from) <= Scope(to);
		}

		// 1: a private network, 2: the Internet
		static int Scope(IPAddress address) {
			// An IPv4-mapped IPv6 address is scored as its IPv4 form.
			if (address.IsIPv4MappedToIPv6)
				address = address.MapToIPv4();
			byte[] b = address.GetAddressBytes();
			if (address.AddressFamily == AddressFamily.InterNetwork)
				return (b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168) ? 1 : 2;
			return (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal) ? 1 : 2;
		}
	}

	/// <summary>
	/// A set whose items expire after their lifetime; a thread of the given name purges them.
	/// </summary>
	internal class CacheList<T> : DisposableImpl {
		/// <summary>
		/// Item to time last added; every access locks this dictionary, and Purge waits on the same
		/// object.
		/// </summary>
		readonly Dictionary<T, DateTime> items = new Dictionary<T, DateTime>();
		readonly TimeSpan lifetime;
		readonly Thread purger;
		bool disposed;

		public CacheList(TimeSpan lifetime, string name) {
			this.lifetime = lifetime;
			// Started in the constructor as a foreground thread unless IsBackground is set, so
			// each cache keeps the process alive until it is disposed.
			purger = new Thread(Purge);
			purger.Name = name;
			purger.Start();
		}

		public bool IsBackground {
			get { return purger.IsBackground; }
			set { purger.IsBackground = value; }
		}

		public bool Add(T item) {
			return Add(item, true);
		}

		/// <summary>
		/// True when the item was not held; refresh restarts the lifetime of one that was.
		/// </summary>
		public bool Add(T item, bool refresh) {
			lock (items) {
				DateTime time;
				// An item past its lifetime counts as new even before Purge removes it: with one
				// minute, an item added at 0:00 gives false at 0:30 and true at 1:10.
				bool added = !items.TryGetValue(item, out time) || Chronos.UtcNow - time >= lifetime;
				// With refresh true the lifetime restarts even when the item was already held.
				if (added || refresh)
					items[item] = Chronos.UtcNow;
				return added;
			}
		}

		void Purge() {
			lock (items) {
				while (!disposed) {
					// Wait releases the lock while it sleeps, so Add runs between purges; the loop
					// wakes every lifetime or when Dispose pulses.
					Monitor.Wait(items, lifetime);
					DateTime now = Chronos.UtcNow;
					// ToArray is taken before removing because the dictionary cannot change while
					// its keys are enumerated.
					foreach (T item in items.Keys.Where(delegate(T e) { return now - items[e] >= lifetime; }).ToArray())
						items.Remove(item);
				}
			}
		}

		protected override void DisposeImpl() {
			lock (items) {
				// Set under the lock before the pulse, so the woken Purge sees it and leaves its
				// loop.
				disposed = true;
				Monitor.PulseAll(items);
			}
		}
	}
}
