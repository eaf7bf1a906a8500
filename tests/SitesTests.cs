/*
 * Exercises board providers and site services end to end against a local SitesServer. Each test
 * starts the server on a free loopback port and installs it as the process-wide default web proxy,
 * so the services' HTTP traffic reaches it. xUnit builds a new instance per test, so the
 * constructor and Dispose give every test its own server. Tests compare joined strings of board
 * tables and thread menus, and read threads before and after posting. They also check the two-step
 * posting flow, where a confirmation reply is answered by a second post through the same
 * HttpPostingContext.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Nicort.Providers;
using Nicort.Stubs;
using Xunit;

namespace Nicort.Tests {
	/// <summary>
	/// The site services and providers against a fresh stand-in server per test, reached as the HTTP proxy.
	/// </summary>
	public class SitesTests : IDisposable {
		/// <summary>
		/// Passed to every PostMessage call as its time limit.
		/// </summary>
		static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
		readonly SitesServer server = new SitesServer();

		public SitesTests() {
			int port = FreePort();
			server.Start(port);
			// Global setting: requests that use the default proxy go to this test's server until
			// the next test's constructor replaces it.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
		}

		public void Dispose() {
			server.Stop();
		}

		internal static int FreePort() {
			// Port 0 lets the operating system pick an unused port; the listener is stopped at
			// once and only the number is kept.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Theory]
		[InlineData("2ch.net", "/トップ;ニュース/ニュース速報;ニュース/ニュース速報+;PINK/PINKの質問")]
		[InlineData("cha2.net", "ニュース/ニュース;ニュース/実況;雑談/雑談")]
		[InlineData("jikkyo.org", "実況/F1実況;実況/競馬実況;雑談/雑談")]
		public void ProviderListsGroupsAndBoardsInOrder(string provider, string expected) {
			BbsProvider[] providers = DiFramework.Injector.CreateAll<BbsProvider>(typeof(BbsProvider).Assembly);
			BoardInfo[] boards = providers.Single(delegate(BbsProvider p) { return p.ToString() == provider; }).GetBoardTable();
			Assert.Equal(expected, string.Join(";", boards.Select(delegate(BoardInfo b) { return b.Group + "/" + b.Name; })));
		}

		[Theory]
		[InlineData("http://news.2ch.net/news/", "http://2ch.net/news/1700000000 テストスレ 4;http://2ch.net/news/1700000500 雑談スレ 1")]
		[InlineData("http://jbbs.livedoor.jp/sports/1234/", "http://jbbs.livedoor.jp/sports/1234/1700000200 したらばテストスレ 3;http://jbbs.livedoor.jp/sports/1234/1700000700 したらば雑談 1")]
		public void SubjectTxtListsThreadsWithServerTime(string boardUrl, string expected) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			// Single runs the predicate on every service, so the out values left afterwards may
			// come from a non-matching one; the next call parses again with the chosen service.
			Service service = ProvidersTests.Services.Single(delegate(Service s) { return s.ParseUrl(new Uri(boardUrl), out bdesc, out adesc); });
			service.ParseUrl(new Uri(boardUrl), out bdesc, out adesc);
			DateTime? serverTime;
			ArticleInfo[] menu = service.CreateArticleMenu(bdesc.Value, out serverTime);
			Assert.Equal(expected, string.Join(";", menu.Select(delegate(ArticleInfo a) { return a.Desc.Key + " " + a.Title + " " + a.Count; })));
			// The reported server time must fall within one minute of the current UTC time.
			Assert.InRange(serverTime.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
		}

		[Theory]
		[InlineData("http://live-racing.net/livebbs/test/read.cgi/f1/1700000100/", "live-racing.net", 2)]
		[InlineData("http://jbbs.livedoor.jp/bbs/read.cgi/sports/1234/1700000200/", "jbbs.livedoor.jp", 3)]
		public void ReadingAgainAfterAPostGivesOnlyTheNewComment(string threadUrl, string domain, int seeded) {
			Service service = ProvidersTests.ServiceOf(domain);
			ArticleDesc desc = ProvidersTests.ParseArticle(service, threadUrl);
			ArticleReader reader = service.CreateArticleReader(desc);
			Assert.Equal(seeded, reader.GetNewComments().Count);

			HttpPostingContext context = new HttpPostingContext();
			PostingSession session = service.CreatePostingSession(desc, "テスター", "sage", new[] { "書き込みテスト" });
			string reply = session.PostMessage(context, Timeout, null);
			// A confirmation reply means the message is not written yet; posting again with the
			// same context completes it.
			if (reply.Contains("書き込み確認"))
				reply = session.PostMessage(context, Timeout, null);
			Assert.Contains("書きこみました", reply);

			// The second read is expected to return only the comment added since the first read,
			// numbered one past the seeded count.
			Comment added = reader.GetNewComments().Single();
			CommentContents contents = service.ExtractCommentContents(added);
			Assert.Equal(seeded + 1, added.Number);
			Assert.Equal(new[] { "テスター", "sage", "書き込みテスト" }, new[] { contents.Author, contents.Mail, contents.Body });
		}

		[Fact]
		public void NichannelPostIsConfirmedThenWrittenThroughOneContext() {
			Service service = ProvidersTests.ServiceOf("2ch.net");
			ArticleDesc desc = ProvidersTests.ParseArticle(service, "http://news.2ch.net/test/read.cgi/news/1700000000/");
			HttpPostingContext context = new HttpPostingContext();
			PostingSession session = service.CreatePostingSession(desc, "", "", new[] { "一行目", "二行目" });

			Assert.Contains("書き込み確認", session.PostMessage(context, Timeout, null));
			// The confirmation reply leaves a confirm field of "1" in the context, which the
			// second post sends back.
			Assert.Equal("1", context.Fields["confirm"]);
			Assert.Contains("書きこみました", session.PostMessage(context, Timeout, null));
			Comment last = service.CreateArticleReader(desc).GetNewComments().Last();
			// The two body lines give a Body of length 2, and 5 is the number the new comment is
			// expected to get.
			Assert.Equal(new[] { 5, 2 }, new[] { last.Number, last.Body.Length });

			// A new session with one empty line, reusing the same context, is expected to be
			// refused with an error page.
			string refused = service.CreatePostingSession(desc, "", "", new[] { "" }).PostMessage(context, Timeout, null);
			Assert.Contains("ＥＲＲＯＲ", refused);
		}
	}
}
