/*
 * Checks the providers without the network. URL parsing runs across all injected services, saved
 * dat and rawmode text is read from memory streams, and article keys are round-tripped through
 * their URLs. The two board-menu parsers are fed literal menus, and the replay and demo services
 * are driven by the wall clock. Services holds one instance of each Service type the injector
 * finds in the library assembly. ServiceOf and ParseArticle are shared with PeerTests. Saved
 * encodes a string in the named code page, so a reader gets the bytes a saved file would hold.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Nicort.Providers;
using Xunit;

namespace Nicort.Tests {
	public class ProvidersTests {
		/// <summary>
		/// ServiceOf uses Single, so a domain served by no service or by several throws.
		/// </summary>
		internal static readonly Service[] Services = DiFramework.Injector.CreateAll<Service>(typeof(Service).Assembly);

		internal static Service ServiceOf(string domain) {
			return Services.Single(delegate(Service s) { return s.Domain == domain; });
		}

		internal static ArticleDesc ParseArticle(Service service, string url) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Assert.True(service.ParseUrl(new Uri(url), out bdesc, out adesc));
			return adesc.Value;
		}

		static Stream Saved(string text, string encoding) {
			return new MemoryStream(Encoding.GetEncoding(encoding).GetBytes(text));
		}

		/// <summary>
		/// Three lines: a sage comment that carries the thread title, a comment whose name holds a
		/// trip after bold tags and whose mail is empty, and a deleted line whose fields all hold
		/// the same marker.
		/// </summary>
		const string Dat =
			"名無しさん<>sage<>2024/01/02(火) 12:34:56.78 ID:abcd1234<> 一行目 <br> 二行目 <>テストスレ\n" +
			"コテ </b>◆TRIPabc <b><><>2024/01/02(火) 12:35:00.00 ID:efgh5678<> 本文 <>\n" +
			"あぼーん<>あぼーん<>あぼーん<>あぼーん<>\n";

		[Theory]
		[InlineData("http://news.2ch.net/test/read.cgi/news/1234567890/50-", "2ch.net", "http://2ch.net/news/1234567890")]
		[InlineData("http://ex.bbspink.com/pinkqa/", "2ch.net", null)]
		[InlineData("http://live-racing.net/livebbs/test/read.cgi/f1/123/", "live-racing.net", "http://live-racing.net/f1/123")]
		[InlineData("http://jbbs.livedoor.jp/bbs/read.cgi/sports/1234/5678/", "jbbs.livedoor.jp", "http://jbbs.livedoor.jp/sports/1234/5678")]
		[InlineData("http://dat.nicort.jp/3", "dat.nicort.jp", "http://dat.nicort.jp/3/0")]
		[InlineData("http://demo.nicort.jp/demo1/1", "demo.nicort.jp", "http://demo.nicort.jp/demo1/1")]
		[InlineData("http://2ch.net/news/", null, null)]
		[InlineData("http://www.live-racing.net/livebbs/f1/", null, null)]
		public void ParseUrlIsTakenByOneServiceOnly(string url, string domain, string articleKey) {
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Service[] takers = Services.Where(delegate(Service s) { return s.ParseUrl(new Uri(url), out bdesc, out adesc); }).ToArray();
			Assert.Equal(domain, takers.Select(delegate(Service s) { return s.Domain; }).SingleOrDefault());
			if (domain == null)
				return;
			// The lambda's out values belong to whichever service ran last, so the taker parses
			// again to get its own.
			takers[0].ParseUrl(new Uri(url), out bdesc, out adesc);
			Assert.Equal(articleKey, adesc.HasValue ? adesc.Value.Key.ToString() : null);
			Assert.Equal(domain, bdesc.Value.Key.Domain);
		}

		[Fact]
		public void SavedDatIsReadOnceWithTypesAndContents() {
			Service service = ServiceOf("2ch.net");
			ArticleReader reader = service.CreateArticleReader(Saved(Dat, "shift_jis"));
			Comment[] comments = reader.GetNewComments().ToArray();

			Assert.Equal(new[] { 1, 2, 3 }, comments.Select(delegate(Comment c) { return c.Number; }));
			Assert.Equal(new[] { "一行目", "二行目" }, comments[0].Body);
			// 12:34:56.78 in JST is 03:34:56.780 UTC, nine hours earlier on the same day.
			Assert.Equal(new DateTime(2024, 1, 2, 3, 34, 56, 780, DateTimeKind.Utc), comments[0].Time);
			Assert.Equal(new[] { CommentType.T2_IsSage, CommentType.Normal, CommentType.T1_IsDeleted }, comments.Select(delegate(Comment c) { return service.CheckCommentType(c.Number, c.Body, c.Data); }));
			CommentContents contents = service.ExtractCommentContents(comments[1]);
			Assert.Equal(new[] { "コテ", "TRIPabc", "efgh5678" }, new[] { contents.Author, contents.Trip, contents.Hash });
			Assert.Null(service.ExtractCommentContents(comments[0]).Trip);

			// A second read returns nothing new. Reset rewinds the reader, so all 3 comments come
			// back.
			Assert.Empty(reader.GetNewComments());
			reader.Reset();
			Assert.Equal(3, reader.GetNewComments().Count);
		}

		[Fact]
		public void RawmodeLinesKeepTheirNumbersAndIds() {
			Service service = ServiceOf("jbbs.livedoor.jp");
			string raw =
				"5<>名無し<>sage<>2024/01/02(火) 00:00:01<>本文<br>二行目<>スレ<>ID0005\n" +
				"7<>＜削除＞<>＜削除＞<>＜削除＞<>＜削除＞<><>\n";
			CommentArchive ca = service.CreateArticleReader(Saved(raw, "euc-jp")).GetNewComments();

			// Rawmode numbers are kept as given, 5 and 7, not renumbered from 1.
			Assert.Equal(new[] { 5, 7 }, ca.Select(delegate(Comment c) { return c.Number; }));
			// 2024/01/02 00:00:01 JST minus nine hours is 2024/01/01 15:00:01 UTC.
			Assert.Equal(new DateTime(2024, 1, 1, 15, 0, 1, DateTimeKind.Utc), ca[0].Time);
			// The deleted line has no usable date and takes the archive's RequestTime.
			Assert.Equal(ca.RequestTime, ca[1].Time);
			Assert.Equal("ID0005", service.ExtractCommentContents(ca[0]).Hash);
			Assert.Equal(CommentType.T2_IsSage, service.CheckCommentType(5, ca[0].Body, ca[0].Data));
			Assert.Equal(CommentType.T1_IsDeleted, service.CheckCommentType(7, ca[1].Body, ca[1].Data));
			// Comment 1001 with "Over 1000 Thread" is classed as a system comment even with a null
			// body.
			Assert.Equal(CommentType.T4_IsSystem, ServiceOf("2ch.net").CheckCommentType(1001, null, new[] { "１００１", "", "Over 1000 Thread" }));
		}

		[Fact]
		public void ArticleKeyRoundTripsThroughItsUrl() {
			// The jbbs board part "sports/1234" has a slash inside, yet Name and the URL path come
			// back whole.
			ArticleKey key = ArticleKey.Parse(new ArticleKey("jbbs.livedoor.jp", "sports/1234", "5678").ToString());
			Assert.Equal("5678", key.Name);
			Assert.Equal("/sports/1234/5678", key.PermanentUrl.AbsolutePath);
		}

		[Fact]
		public void MenuParsersKeepGroupsAndOrder() {
			HtmlBoardMenuParser html = new HtmlBoardMenuParser();
			html.TableStartingText = "<A HREF=http";
			html.TableClosingText = "</font>";
			html.GroupHtmlExpression = new Regex(@"<B>(?<grpname>[^<]+)</B>");
			html.BoardHtmlExpression = new Regex(@"<A HREF=(?<href>[^ >]+)>(?<name>[^<]+)</A>");
			// Parsing starts at TableStartingText, so the group "skipped" before it is dropped and
			// "top" has an empty group. It stops at TableClosingText, so "after" is left out.
			BoardInfo[] boards = html.Parse("<B>skipped</B><A HREF=http://a/top/>top</A><B>G1</B><A HREF=http://a/b1/>b1</A><B>G2</B><A HREF=http://a/b2/>b2</A></font><A HREF=http://a/after/>after</A>");
			Assert.Equal(new[] { "|top|http://a/top/", "G1|b1|http://a/b1/", "G2|b2|http://a/b2/" }, boards.Select(delegate(BoardInfo b) { return b.Group + "|" + b.Name + "|" + b.Url; }));

			// The text format puts a count on the first line, then a group line with a tab field,
			// then tab-indented host, dir and name lines. CRLF endings are accepted too.
			boards = new TextBoardMenuParser().Parse("2\nG1\t0\n\thost\tdir\tname\r\nG2\t0\n\th2\td2\tn2\n");
			Assert.Equal(new[] { "G1|name|http://host/dir/", "G2|n2|http://h2/d2/" }, boards.Select(delegate(BoardInfo b) { return b.Group + "|" + b.Name + "|" + b.Url; }));
		}

		[Fact]
		public void DatServiceReplaysRegisteredCommentsAgainstTheClock() {
			Comment[] log = new Comment[3];
			DateTime origin = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The comments fall 0, 600 and 1200 ms after the origin.
			for (int i = 0; i < 3; i++)
				log[i] = new Comment(i + 1, origin.AddMilliseconds(600 * i), new[] { "c" + i }, new[] { "n", "", "d" }, CommentType.Normal);
			Uri url = DatService.RegisterDataSet(log, origin);
			Service service = ServiceOf("dat.nicort.jp");
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			Assert.True(service.ParseUrl(url, out bdesc, out adesc));
			DateTime? serverTime;
			ArticleInfo menu = service.CreateArticleMenu(bdesc.Value, out serverTime).Single();
			Assert.Equal(adesc.Value.Key.ToString(), menu.Desc.Key.ToString());

			DatArticlePlayer player = (DatArticlePlayer)service.CreateArticleReader(menu.Desc);
			// At the start only comment 1 is due. After 700 ms comment 2 at 600 ms is due, but
			// comment 3 at 1200 ms is not.
			Assert.Equal(1, player.GetNewComments().Single().Number);
			Thread.Sleep(700);
			Assert.Equal(2, player.GetNewComments().Single().Number);
			player.Pause();
			DateTime paused = player.PlayTime;
			Thread.Sleep(600);
			// While paused, PlayTime stays frozen, so comment 3 stays undelivered though 1300 ms
			// have passed on the wall clock.
			Assert.Empty(player.GetNewComments());
			Assert.Equal(paused, player.PlayTime);
			player.Play();
			// Play resumes from about 700 ms, short of 1200.
			Assert.Empty(player.GetNewComments());
			player.Reset();
			// Reset brings back the comments already due at the current play position, here 1 and
			// 2, so it does not rewind PlayTime to zero.
			Assert.Equal(2, player.GetNewComments().Count);

			DatService.ReleaseDataSet(url);
			// Once the set is released, creating a reader for it throws KeyNotFoundException.
			Assert.Throws<System.Collections.Generic.KeyNotFoundException>(delegate { service.CreateArticleReader(menu.Desc); });
		}

		[Fact]
		public void DemoServiceStreamsCommentsAndRefusesPosts() {
			Service service = ServiceOf("demo.nicort.jp");
			ArticleDesc desc = ParseArticle(service, "http://demo.nicort.jp/demo1/1");
			ArticleReader reader = service.CreateArticleReader(desc);
			// The demo stream yields its first comment after about a second, so sleeping 1100 ms
			// expects exactly one.
			Thread.Sleep(1100);
			Comment comment = reader.GetNewComments().Single();
			Assert.Equal(1, comment.Number);
			// The demo service refuses posting with NotSupportedException.
			Assert.Throws<NotSupportedException>(delegate { service.CreatePostingSession(desc, "a", "", new[] { "b" }); });
		}
	}
}
