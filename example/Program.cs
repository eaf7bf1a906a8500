/*
 * Runs both parts the way a viewer would: boards, threads, read, post, replay and p2p.
 * Run it with http_proxy pointing at the stand-in sites server of stubs/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Nicort.Providers;
using Nicort.Providers.P2P;

namespace Nicort.Example {
	static class Program {
		/// <summary>
		/// One instance of every Service type the injector finds in the library assembly. Parse
		/// walks this array in order, and the 2ch.net entry below is taken from it.
		/// </summary>
		static readonly Service[] Services = DiFramework.Injector.CreateAll<Service>(typeof(Service).Assembly);
		// reads saved dat files
		static readonly Service Nichannel = Services.Single(delegate(Service s) { return s.Domain == "2ch.net"; });
		const string Usage = "usage: boards 2ch|cha2|jikkyo | threads URL | read URL|FILE [ROUNDS] | post URL NAME MAIL TEXT | replay FILE SECONDS | p2p URL PORT [PEERPORT]";

		/// <summary>
		/// Exit code 0 means the command ran and 2 means no command or an unknown one. Exit code 1
		/// covers missing arguments, where indexing past the end of args throws
		/// IndexOutOfRangeException and prints the usage, and any other failure, which is printed
		/// as an error line. A malformed number, for instance, makes int.Parse throw
		/// FormatException, which ends up in that error line.
		/// </summary>
		static int Main(string[] args) {
			try {
				switch (args.Length > 0 ? args[0] : "") {
				case "boards": Boards(args[1]); break;
				case "threads": Threads(args[1]); break;
				// ROUNDS defaults to 1 and PEERPORT below to 0, which PeerToPeer takes as no peer
				// to connect to.
				case "read": Read(args[1], args.Length > 2 ? int.Parse(args[2]) : 1); break;
				case "post": Post(args[1], args[2], args[3], args[4]); break;
				case "replay": Replay(args[1], int.Parse(args[2])); break;
				case "p2p": PeerToPeer(args[1], int.Parse(args[2]), args.Length > 3 ? int.Parse(args[3]) : 0); break;
				default: Console.WriteLine(Usage); return 2;
				}
				return 0;
			} catch (IndexOutOfRangeException) {
				Console.WriteLine(Usage);
			} catch (Exception ex) {
				Console.WriteLine("error: " + ex.Message);
			}
			return 1;
		}

		/// <summary>
		/// The first service in array order whose ParseUrl accepts the URL wins, and its out values
		/// are returned. A string that is not an absolute URI makes new Uri throw before any
		/// service sees it.
		/// </summary>
		static Service Parse(string url, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			foreach (Service service in Services) {
				if (service.ParseUrl(new Uri(url), out bdesc, out adesc))
					return service;
			}
			throw new ArgumentException("no service takes " + url);
		}

		static Service Parse(string url, out ArticleDesc adesc) {
			BoardDesc? bdesc;
			ArticleDesc? thread;
			Service service = Parse(url, out bdesc, out thread);
			// A board URL parses but gives no article, so commands that need a thread stop here.
			if (thread == null)
				throw new ArgumentException("not a thread: " + url);
			adesc = thread.Value;
			return service;
		}

		static void Boards(string name) {
			// Picks the one provider whose ToString begins with the given name and a dot, so
			// "cha2" matches a string starting with "cha2.". Single throws when none or several
			// match, and Main prints that as an error.
			BbsProvider provider = DiFramework.Injector.CreateAll<BbsProvider>(typeof(Service).Assembly).Single(delegate(BbsProvider p) { return p.ToString().StartsWith(name + "."); });
			foreach (BoardInfo board in provider.GetBoardTable())
				Console.WriteLine("{0}\t{1}\t{2}", board.Group, board.Name, board.Url);
		}

		static void Threads(string url) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Service service = Parse(url, out bdesc, out adesc);
			DateTime? serverTime;
			// bdesc.Value throws InvalidOperationException when the URL gave no board. serverTime
			// is whatever the provider reports with the menu and may be null.
			ArticleInfo[] menu = service.CreateArticleMenu(bdesc.Value, out serverTime);
			Console.WriteLine("server time: {0}", serverTime);
			foreach (ArticleInfo info in menu)
				Console.WriteLine("{0}\t{1} ({2})", info.Desc.Key, info.Title, info.Count);
		}

		static void Print(Service service, Comment comment) {
			CommentContents c = service.ExtractCommentContents(comment);
			Console.WriteLine("{0} {1:u} [{2}] {3} ◆{4} <{5}> ID:{6}: {7}", comment.Number, comment.Time, service.CheckCommentType(comment.Number, comment.Body, comment.Data), c.Author, c.Trip, c.Mail, c.Hash, string.Join(" / ", comment.Body));
		}

		static void Read(string source, int rounds) {
			Service service;
			ArticleReader reader;
			// An existing file path takes precedence over URL parsing, and a saved file is always
			// read by the 2ch.net service.
			if (File.Exists(source)) {
				service = Nichannel;
				reader = service.CreateArticleReader(File.OpenRead(source));
			} else {
				ArticleDesc adesc;
				service = Parse(source, out adesc);
				reader = service.CreateArticleReader(adesc);
			}
			using (reader) {
				for (int round = 0; round < rounds; round++) {
					// The pause comes only between rounds: with 3 rounds the reader fetches,
					// waits, fetches, waits, fetches, and is then disposed.
					if (round > 0)
						Chronos.Sleep(service.MinimumReadInterval);
					// Each call yields only comments not returned before, so later rounds print
					// just what was added.
					foreach (Comment comment in reader.GetNewComments())
						Print(service, comment);
				}
			}
		}

		static void Post(string url, string name, string mail, string text) {
			ArticleDesc adesc;
			Service service = Parse(url, out adesc);
			HttpPostingContext context = new HttpPostingContext();
			PostingSession session = service.CreatePostingSession(adesc, name, mail, text.Split('\n'));
			TimeSpan timeout = TimeSpan.FromSeconds(30);
			string reply = session.PostMessage(context, timeout, null);
			// The stub's bbs.cgi answers a first post with a confirmation page carrying this
			// title. The same session and context then post once more, and that second reply is
			// printed; a null reply prints an empty line.
			if (reply != null && reply.Contains("書き込み確認"))
				reply = session.PostMessage(context, timeout, null);
			Console.WriteLine(reply);
		}

		static void Replay(string file, int seconds) {
			Comment[] comments;
			using (ArticleReader reader = Nichannel.CreateArticleReader(File.OpenRead(file)))
				comments = reader.GetNewComments().ToArray();
			// A file holding no comments makes comments[0] throw IndexOutOfRangeException, which
			// Main reports as a usage error. The first comment's time serves as the replay origin.
			Uri url = DatService.RegisterDataSet(comments, comments[0].Time);
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Service service = Parse(url.ToString(), out bdesc, out adesc);
			DateTime? serverTime;
			Console.WriteLine("{0}: {1}", url, service.CreateArticleMenu(bdesc.Value, out serverTime)[0].Title);
			// The cast throws InvalidCastException unless the reader is a DatArticlePlayer, which
			// is the type that exposes PlayTime.
			using (DatArticlePlayer player = (DatArticlePlayer)service.CreateArticleReader(adesc.Value)) {
				DateTime end = Chronos.UtcNow.AddSeconds(seconds);
				// Runs for SECONDS by the Chronos clock. Each pass prints the play position and
				// then the comments that have come due.
				while (Chronos.UtcNow < end) {
					CommentArchive archive = player.GetNewComments();
					Console.WriteLine("play time {0:u}", player.PlayTime);
					foreach (Comment comment in archive)
						Print(service, comment);
					Chronos.Sleep(service.MinimumReadInterval);
				}
			}
			// After release no reader can be created for the set; in the tests that attempt throws
			// KeyNotFoundException.
			DatService.ReleaseDataSet(url);
		}

		static void PeerToPeer(string url, int port, int peerPort) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Service service = Parse(url, out bdesc, out adesc);
			if (adesc == null)
				throw new ArgumentException("not a thread: " + url);
			ArticleKey key = adesc.Value.Key;
			// A fresh Guid identifies this peer on each run. The board key sets the category that
			// peers compare during the handshake, and a peer of another category is refused.
			using (PeerManager manager = new PeerManager(Guid.NewGuid(), service, bdesc.Value.Key, port)) {
				manager.OnReceiveComment += delegate(object source, ArticleKey akey, Comment comment) { Console.Write("{0}: ", akey); Print(service, comment); };
				manager.OnReceiveDirective += delegate(ISession session, string command, string[] lines) { Console.WriteLine("{0}: {1} {2}", session, command, string.Join(" ", lines)); return true; };
				manager.OnAdvertiseProduct += delegate(object source, string idType, string productId, string userTag, string name, string comment, string nodeTag, ArticleKey[] bindings, int count) { Console.WriteLine("product {0} {1} by {2}: {3} (forwarded to {4})", idType, productId, name, comment, count); };
				manager.OnDidEstablishSession += delegate(ISession session) { Console.WriteLine("session {0} {1}", session, session.PeerId); };
				manager.OnDisconnectedSession += delegate(ISession session) { Console.WriteLine("disconnected {0}", session); };
				manager.OnShutdownSession += delegate(ISession session) { Console.WriteLine("bye from {0}", session); };
				manager.OnPeerNotFound += delegate(string category) { Console.WriteLine("no peer for {0}", category); };
				manager.OnDetectNewProtocol += delegate(Version protocol) { Console.WriteLine("newer protocol {0}", protocol); };
				manager.OnHandshakeFailed += delegate(IPEndPoint remote, HandshakePhase phase, string message) { Console.WriteLine("handshake with {0} failed at {1}: {2}", remote, phase, message); };
				manager.OnHandshakeCompleted += delegate(IPEndPoint remote, Version protocol, Version program) { Console.WriteLine("handshake with {0}: {1}/{2}", remote, protocol, program); };
				// Listening starts before any outgoing connection, and collaboration starts after
				// it.
				manager.StartToListen();
				if (peerPort > 0)
					manager.ConnectPeer(peerPort);
				manager.StartToCollaborate();
				int number = 1;
				string line;
				// Reads commands until end of input or /quit. /sub subscribes to the thread, /adv
				// ID advertises a product, /status dumps ReportStatus, and any other line is
				// broadcast.
				while ((line = Console.ReadLine()) != null && line != "/quit") {
					if (line == "/sub") {
						manager.Subscribe(new ArticleKey[] { key });
					} else if (line.StartsWith("/adv ")) {
						// Substring(5) drops "/adv ", so "/adv B0001" advertises product B0001
						// bound to this thread, and the count AdvertiseProduct returns is printed.
						Console.WriteLine("advertised to {0}", manager.AdvertiseProduct("ASIN", line.Substring(5), "", "example", "", new ArticleKey[] { key }));
					} else if (line == "/status") {
						Dictionary<string, string> status = new Dictionary<string, string>();
						manager.ReportStatus(status);
						foreach (string name in status.Keys)
							Console.WriteLine("{0}\t{1}", name, status[name]);
					} else {
						DateTime now = Chronos.UtcNow;
						// Numbers start at 1 on each run. The data fields are the name "example",
						// an empty mail and the serialized time.
						manager.Broadcast(null, key, new Comment(number++, now, new string[] { line }, new string[] { "example", "", Utility.Serialize(now) }, CommentType.Normal));
					}
				}
				// ShutdownAsync only starts the shutdown, and WaitForShutdown blocks until it
				// ends, before the using block disposes the manager.
				manager.ShutdownAsync();
				manager.WaitForShutdown();
			}
		}
	}
}
