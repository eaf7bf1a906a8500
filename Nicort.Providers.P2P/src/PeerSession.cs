/*
 * A connection between two peers: the handshake that opens it, the transactions sent on it
 * and the session that reads them and hands them to PeerManager.Respond.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Nicort.Providers.P2P {
	/// <summary>
	/// Raised by PeerListener and PeerMaintainer once Protocol.Handshake succeeds, with the open
	/// connection and the values the handshake read from the peer.
	/// </summary>
	public delegate void SessionHandler(ISession session);
	public delegate void PacketFilter(ISession session, int tid, string command, string[] lines);
	public delegate bool DirectiveHandler(ISession session, string command, string[] lines);
	internal delegate void EstablishedHandler(TcpClient connection, Version protocol, Version program, Guid peerId);

	/// <summary>
	/// Handshake starts at Exchange and moves to Category, then PeerId, so FireHandshakeFailed
	/// reports the step that threw; Connect is reported only by PeerMaintainer.ConnectPeer when the
	/// TCP connect itself fails.
	/// </summary>
	public enum HandshakePhase { Connect, Exchange, Category, PeerId }

	public interface ISession {
		Version ProtocolVersion { get; }
		Version ProgramVersion { get; }
		Guid PeerId { get; }
		IPEndPoint RemoteEndPoint { get; }
		bool PassiveConnection { get; }
	}

	internal static class Protocol {
		/// <summary>
		/// Sent first in every handshake; a peer that announces a higher version is capped to this
		/// one, so a session's ProtocolVersion never exceeds it.
		/// </summary>
		public static readonly Version Current = new Version(1, 4);
		public static readonly Version VersionToBoost = new Version(1, 1);
		public static readonly Version VersionToSendFullFields = new Version(1, 1);
		public static readonly Version VersionToCrawl = new Version(1, 2);
		public static readonly Version VersionToEncodeContents = new Version(1, 2);
		public static readonly Version VersionToSendRawDataOld = new Version(1, 3);
		public static readonly Version VersionToSubscribeArticle = new Version(1, 3);
		public static readonly Version VersionToAdvertiseProduct = new Version(1, 3);
		public static readonly Version VersionToSendRawData = new Version(1, 4);
		public static readonly Version VersionToUseLocationId = new Version(1, 4);
		public static readonly Version ProgramVersion = typeof(Protocol).Assembly.GetName().Version;

		/// <summary>
		/// Each side sends its protocol and program versions, peer id and category, and reads the other's.
		/// False when the peer is refused; the connection is closed then.
		/// </summary>
		public static bool Handshake(PeerManager manager, TcpClient client, out Version protocol, out Version program, out Guid peerId) {
			// Read before the try so FireHandshakeFailed can still name the peer after the client
			// is closed.
			IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
			// Any failure while writing or reading the four values is reported as Exchange.
			HandshakePhase phase = HandshakePhase.Exchange;
			protocol = program = null;
			peerId = Guid.Empty;
			try {
				// A 10-second read timeout bounds the wait for the peer's half of the exchange; it
				// is set back to 0 (no timeout) once the peer is accepted, so the session's Read
				// loop can wait for traffic without limit.
				client.ReceiveTimeout = 10000;
				BinaryWriter writer = new BinaryWriter(client.GetStream());
				// Wire order is fixed and read back in the same order: protocol string, program
				// string, 16 raw Guid bytes, category string; BinaryWriter prefixes each string
				// with its length.
				writer.Write(Current.ToString());
				writer.Write(ProgramVersion.ToString());
				writer.Write(manager.PeerId.ToByteArray());
				writer.Write(manager.Category);
				// Both sides write before they read, so without this flush each could wait for the
				// other's bytes.
				writer.Flush();
				BinaryReader reader = new BinaryReader(client.GetStream());
				// A malformed version throws here; a stream that ends early gives fewer than 16
				// bytes and the Guid constructor throws; either way the catch reports Exchange.
				protocol = Version.Parse(reader.ReadString());
				program = Version.Parse(reader.ReadString());
				peerId = new Guid(reader.ReadBytes(16));
				string category = reader.ReadString();
				phase = HandshakePhase.Category;
				if (category != manager.Category)
					throw new InvalidDataException("another category: " + category);
				phase = HandshakePhase.PeerId;
				// A peer carrying the manager's own id is this same program, so the connection is
				// refused.
				if (peerId == manager.PeerId)
					throw new InvalidDataException("own peer id");
				client.ReceiveTimeout = 0;
			} catch (Exception ex) {
				// On every failure the client is closed here, so a caller that gets false must not
				// use it.
				manager.FireHandshakeFailed(remote, phase, ex.Message);
				client.Close();
				return false;
			}
			// For example, a peer announcing 1.5 fires FireDetectNewProtocol and the session then
			// runs at 1.4; lower versions are kept as sent.
			if (protocol > Current) {
				manager.FireDetectNewProtocol(protocol);
				protocol = Current;
			}
			manager.FireHandshakeCompleted(remote, protocol, program);
			return true;
		}
	}

	/// <summary>
	/// One message on a session: an Int32 tid, the command string, an Int32 line count, then that
	/// many strings; Write and Read mirror each other.
	/// </summary>
	internal class Transaction {
		public readonly int Tid;
		public readonly string Command;
		public readonly string[] RequestData;

		public Transaction(int tid, string command, string[] data) {
			Tid = tid;
			Command = command;
			RequestData = data;
		}

		public void Write(BinaryWriter writer) {
			writer.Write(Tid);
			writer.Write(Command);
			writer.Write(RequestData.Length);
			// A null line goes out as an empty string, so the receiver sees "" where the sender
			// had null.
			foreach (string line in RequestData)
				writer.Write(line ?? "");
		}

		public static Transaction Read(BinaryReader reader) {
			int tid = reader.ReadInt32();
			string command = reader.ReadString();
			// The count from the wire sizes the array directly; a negative count throws, which
			// ends the session's Read loop.
			string[] data = new string[reader.ReadInt32()];
			for (int i = 0; i < data.Length; i++)
				data[i] = reader.ReadString();
			return new Transaction(tid, command, data);
		}
	}

	/// <summary>
	/// One per handshaken connection: Start runs a thread that reads transactions and hands each to
	/// PeerManager.Respond, while any thread may send through the shared writer.
	/// </summary>
	internal class PeerSession : ISession {
		/// <summary>
		/// Shared by all sessions so tids are unique across the process; Interlocked.Increment
		/// makes the first one 1.
		/// </summary>
		static int lastTid;
		readonly PeerManager manager;
		readonly TcpClient client;
		readonly BinaryWriter writer;
		readonly IPEndPoint remote;
		readonly Version protocol;
		readonly Version program;
		readonly Guid peerId;
		public readonly bool Passive;
		/// <summary>
		/// PeerMaintainer.Work treats any end point in this list as already reached by this session
		/// and does not dial it.
		/// </summary>
		public IPEndPoint[] EntryPointList = new IPEndPoint[0];

		public PeerSession(PeerManager manager, TcpClient client, Version protocol, Version program, Guid peerId, bool servermode) {
			this.manager = manager;
			this.client = client;
			this.protocol = protocol;
			this.program = program;
			this.peerId = peerId;
			Passive = servermode;
			remote = (IPEndPoint)client.Client.RemoteEndPoint;
			// One writer for all senders; SendNotifySync locks on it.
			writer = new BinaryWriter(client.GetStream());
		}

		public Version ProtocolVersion { get { return protocol; } }
		public Version ProgramVersion { get { return program; } }
		public Guid PeerId { get { return peerId; } }
		public IPEndPoint RemoteEndPoint { get { return remote; } }
		public bool PassiveConnection { get { return Passive; } }

		public override string ToString() {
			return NetUtility.Serialize(remote);
		}

		public void Start() {
			// A background thread, so an open session does not keep the process alive.
			Thread thread = new Thread(Read);
			thread.IsBackground = true;
			thread.Name = "session " + this;
			thread.Start();
		}

		/// <summary>
		/// The loop ends only by an exception, for example end of stream when the peer closes or a
		/// read on the closed client; a failing Respond is only logged and the loop goes on.
		/// </summary>
		void Read() {
			BinaryReader reader = new BinaryReader(client.GetStream());
			try {
				while (true) {
					Transaction tr = Transaction.Read(reader);
					// Listeners see each transaction before it is answered.
					manager.FirePacketIncoming(this, tr.Tid, tr.Command, tr.RequestData);
					try {
						manager.Respond(this, tr);
					} catch (Exception ex) {
						Console.Error.WriteLine("{0}: {1} failed: {2}", this, tr.Command, ex.Message);
					}
				}
			} catch (Exception ex) {
				Console.WriteLine("{0} closed: {1}", this, ex.Message);
			} finally {
				// Closing first and then unregistering means the manager stops listing a session
				// only once its socket is closed.
				Disconnect();
				manager.UnregisterPeerSession(this);
			}
		}

		public void SendNotifySync(string command, params string[] lines) {
			int tid = Interlocked.Increment(ref lastTid);
			// Fired outside the lock and before writing, so it fires even when the write then
			// fails.
			manager.FirePacketOutgoing(this, tid, command, lines);
			// The lock keeps two threads' transactions from interleaving their bytes on the
			// stream.
			lock (writer) {
				new Transaction(tid, command, lines).Write(writer);
				writer.Flush();
			}
		}

		/// <summary>
		/// Failures are logged rather than thrown; closing the client makes the reader thread's
		/// next read fail, which unregisters the session.
		/// </summary>
		public void SendNotify(string command, params string[] lines) {
			try {
				SendNotifySync(command, lines);
			} catch (Exception ex) {
				Console.WriteLine("{0}: {1} not sent: {2}", this, command, ex.Message);
				Disconnect();
			}
		}

		/// <summary>
		/// Sends BYE and stops sending; the session ends when the peer closes in turn.
		/// </summary>
		public void ShutdownActively() {
			// If BYE cannot be sent, SendNotify has already closed the client, so Shutdown throws
			// and the catch closes it again.
			SendNotify("BYE");
			try {
				// Half-close: the peer sees end of stream, while this side's Read loop keeps
				// reading until the peer closes its side.
				client.Client.Shutdown(SocketShutdown.Send);
			} catch (Exception) {
				Disconnect();
			}
		}

		/// <summary>
		/// Closes at once without sending BYE.
		/// </summary>
		public void ShutdownPassively() {
			Disconnect();
		}

		public void Disconnect() {
			client.Close();
		}
	}
}
