/*
 * The types the site adapters are built on: keys and descriptors of boards and threads, comments,
 * the Service and BbsProvider bases with their public calls, the board-menu parsers and posting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nicort.Providers {
	/// <summary>
	/// The shown code reads the clock and sleeps through these two members.
	/// </summary>
	public static class Chronos {
		public static DateTime UtcNow {
			get { return DateTime.UtcNow; }
		}

		public static void Sleep(TimeSpan span) {
			Thread.Sleep(span);
		}
	}

	/// <summary>
	/// Dispose runs DisposeImpl once, however often it is called.
	/// </summary>
	public abstract class DisposableImpl : IDisposable {
		/// <summary>
		/// 0 until the first Dispose; Interlocked.Exchange lets only one caller see 0, even when
		/// threads dispose together.
		/// </summary>
		int disposed;

		public void Dispose() {
			if (Interlocked.Exchange(ref disposed, 1) == 0)
				DisposeImpl();
		}

		protected abstract void DisposeImpl();
	}

	public static class Utility {
		public static void DisposeIfNotNull(IDisposable target) {
			if (target != null)
				target.Dispose();
		}

		public static string Serialize(DateTime time) {
			// The invariant culture keeps the slashes literal; FFF drops trailing zeros of the
			// milliseconds.
			return time.ToString("yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The Date header of a reply in UTC, or null when there is none.
		/// </summary>
		internal static DateTime? GetServerTime(WebResponse res) {
			string date = res.Headers["Date"];
			if (date == null)
				return null;
			// A header that is not a date throws FormatException; AdjustToUniversal keeps the
			// "GMT" time in UTC.
			return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		}

		public static T[] ToArrayLocked<T>(this List<T> list) {
			// Locks the list itself, so it pairs with code that locks the same list while changing
			// it, as PeerMaintainer does.
			lock (list)
				return list.ToArray();
		}

		public static bool RemoveLocked<T>(this List<T> list, T item) {
			lock (list)
				return list.Remove(item);
		}
	}

	public class BoardKey {
		public readonly string Domain;
		public readonly string Name;

		public BoardKey(string domain, string name) {
			Domain = domain;
			Name = name;
		}

		/// <summary>
		/// Uses the service's Domain as the board's domain.
		/// </summary>
		public BoardKey(Service service, string name) : this(service.Domain, name) {
		}
	}

	/// <summary>
	/// A thread's key; its permanent URL is http://domain/board/key.
	/// </summary>
	public class ArticleKey {
		readonly BoardKey board;
		public readonly string Name;

		public ArticleKey(string domain, string board, string key) : this(new BoardKey(domain, board), key) {
		}

		public ArticleKey(BoardKey board, string key) {
			this.board = board;
			Name = key;
		}

		public Uri PermanentUrl {
			get { return new Uri(ToString()); }
		}

		public override string ToString() {
			return string.Format("http://{0}/{1}/{2}", board.Domain, board.Name, Name);
		}

		/// <summary>
		/// Reads ToString back: the last segment is the key, the segments before it the board.
		/// </summary>
		public static ArticleKey Parse(string url) {
			// For a path /a/b/123 the board is "a/b" and the key "123"; a single segment gives an
			// empty board; a port in the URL is dropped, since only Host is kept.
			Uri uri = new Uri(url);
			string[] parts = uri.AbsolutePath.Trim('/').Split('/');
			return new ArticleKey(uri.Host, string.Join("/", parts, 0, parts.Length - 1), parts[parts.Length - 1]);
		}
	}

	public struct BoardDesc {
		public readonly BoardKey Key;
		public readonly string Name;
		public readonly Uri WebEntityUrl;

		public BoardDesc(BoardKey key, string host, string name) {
			Key = key;
			Name = name;
			WebEntityUrl = new Uri(string.Format("http://{0}/{1}/", host, name));
		}
	}

	public struct ArticleDesc {
		public readonly ArticleKey Key;
		public readonly string Name;
		public readonly Uri WebEntityUrl;

		public ArticleDesc(ArticleKey key, string host, string board, string name) {
			Key = key;
			Name = name;
			WebEntityUrl = new Uri(string.Format("http://{0}/{1}/{2}/", host, board, name));
		}
	}

	public class ArticleInfo {
		public readonly Service Service;
		public readonly ArticleDesc Desc;
		public readonly string Title;
		public readonly int Count;
		public readonly DateTime? LastModified;

		public ArticleInfo(Service service, ArticleDesc desc, string title, int count, DateTime? lastModified) {
			Service = service;
			Desc = desc;
			Title = title;
			Count = count;
			LastModified = lastModified;
		}
	}

	public class Article {
		public readonly Service Service;
		public readonly ArticleDesc Desc;

		public Article(Service service, ArticleDesc desc) {
			Service = service;
			Desc = desc;
		}
	}

	public class BoardInfo {
		public readonly string Group;
		public readonly string Name;
		public readonly string Url;

		public BoardInfo(string group, string name, string url) {
			Group = group;
			Name = name;
			Url = url;
		}
	}

	/// <summary>
	/// Powers of two, so flags combine with |; each name carries its value after T.
	/// </summary>
	[Flags]
	public enum CommentType {
		Normal = 0,
		T1_IsDeleted = 1,
		T2_IsSage = 2,
		T4_IsSystem = 4,
		T512_IsBroadcastDirect = 512,
	}

	public class Comment {
		public readonly int Number;
		public readonly DateTime Time;
		public readonly string[] Body;
		public readonly string[] Data;
		public readonly CommentType Type;

		public Comment(int number, DateTime time, string[] body, string[] data, CommentType type) {
			Number = number;
			Time = time;
			Body = body;
			Data = data;
			Type = type;
		}
	}

	public class CommentContents {
		public readonly Comment Comment;
		public readonly int? Number;
		public readonly string Author;
		public readonly string Trip;
		public readonly string Mail;
		public readonly string Body;
		public readonly DateTime? Time;
		public readonly string Hash;

		public CommentContents(Comment comment, int? number, string author, string trip, string mail, string body, DateTime? time, string hash) {
			Comment = comment;
			Number = number;
			Author = author;
			Trip = trip;
			Mail = mail;
			Body = body;
			Time = time;
			Hash = hash;
		}
	}

	public class CommentArchive : List<Comment> {
		/// <summary>
		/// Stamped before the request is sent; ResponseTime after the reply is read; ServerTime
		/// stays null without a Date header.
		/// </summary>
		public DateTime RequestTime;
		public DateTime ResponseTime;
		public DateTime? ServerTime;
		public bool ServerClockChanged;
	}

	/// <summary>
	/// In the shown readers, each GetNewComments returns only comments after those already
	/// returned, and Reset makes the next call start from the first comment again.
	/// </summary>
	public abstract class ArticleReader : DisposableImpl {
		public abstract CommentArchive GetNewComments();
		public abstract void Reset();
	}

	/// <summary>
	/// One site: each public call hands on to the *Impl that the site's service overrides.
	/// </summary>
	public abstract class Service {
		static Service() {
			// Registers the code-page encodings, such as Shift_JIS, that Encoding.GetEncoding
			// otherwise lacks on .NET Core; BbsProvider registers them too, so either type can be
			// used first.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public abstract string Domain { get; }

		public virtual int CommentCountLimit {
			get { return 1000; }
		}

		public virtual bool NeedScheduling {
			get { return true; }
		}

		public virtual int MaximumReadParallelism {
			get { return 4; }
		}

		public virtual TimeSpan MinimumReadInterval {
			get { return TimeSpan.FromSeconds(5); }
		}

		public virtual TimeSpan MaximumReadInterval {
			get { return TimeSpan.FromSeconds(60); }
		}

		public bool ParseUrl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			return ParseUrlImpl(location, out bdesc, out adesc);
		}

		public ArticleInfo[] CreateArticleMenu(BoardDesc desc, out DateTime? serverTime) {
			return CreateArticleMenuImpl(desc, out serverTime);
		}

		public ArticleReader CreateArticleReader(ArticleDesc desc) {
			return CreateArticleReaderImpl(desc);
		}

		public ArticleReader CreateArticleReader(Stream stream) {
			return CreateArticleReaderImpl(stream);
		}

		public CommentType CheckCommentType(int number, string[] body, string[] data) {
			return CheckCommentTypeImpl(number, body, data);
		}

		public CommentContents ExtractCommentContents(Comment comment) {
			return ExtractCommentContentsImpl(comment);
		}

		public PostingSession CreatePostingSession(ArticleDesc desc, string author, string mailto, string[] body) {
			return CreatePostingSessionImpl(desc, author, mailto, body);
		}

		protected Article GetArticle(ArticleDesc desc) {
			return new Article(this, desc);
		}

		protected abstract bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);
		protected abstract ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime);
		protected abstract ArticleReader CreateArticleReaderImpl(ArticleDesc desc);
		protected abstract ArticleReader CreateArticleReaderImpl(Stream stream);
		protected abstract CommentType CheckCommentTypeImpl(int number, string[] body, string[] data);
		protected abstract CommentContents ExtractCommentContentsImpl(Comment comment);
		protected abstract PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body);
	}

	/// <summary>
	/// A site of subject.txt and .dat files: lists threads from subject.txt and reads saved threads.
	/// </summary>
	public abstract class BbsService : Service {
		/// <summary>
		/// 2ch and live-racing "KEY.dat&lt;&gt;TITLE (COUNT)", Shitaraba "KEY.cgi,TITLE(COUNT)".
		/// </summary>
		static readonly Regex reSubject = new Regex(@"^(?<key>\d+)\.(dat<>|cgi,)(?<title>.*?) ?\((?<count>\d+)\)$", RegexOptions.ExplicitCapture);

		public abstract Encoding Encoding { get; }

		protected abstract string GetArticleMenuUrl(BoardDesc desc);

		/// <summary>
		/// For example "1234567890.dat&lt;&gt;Title (12)" gives key "1234567890", title "Title" and
		/// count 12; the space before the parenthesis is optional, and lines that do not match are
		/// skipped. LastModified is left null.
		/// </summary>
		protected override ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime) {
			List<ArticleInfo> list = new List<ArticleInfo>();
			using (WebResponse res = WebRequest.Create(GetArticleMenuUrl(desc)).GetResponse()) {
				// Set inside the using: when GetResponse throws, the exception leaves the method.
				serverTime = Utility.GetServerTime(res);
				StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding);
				string line;
				while ((line = reader.ReadLine()) != null) {
					Match m = reSubject.Match(line);
					if (!m.Success)
						continue;
					string key = m.Groups["key"].Value;
					// Each thread takes its host and board name from the board's descriptor.
					ArticleDesc adesc = new ArticleDesc(new ArticleKey(desc.Key, key), desc.WebEntityUrl.Host, desc.Name, key);
					list.Add(new ArticleInfo(this, adesc, m.Groups["title"].Value, int.Parse(m.Groups["count"].Value), null));
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// A saved stream is always parsed as 2ch-style text, in the service's Encoding.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(Stream stream) {
			return new Nichannel.ArticleReaderImpl(stream, Encoding);
		}
	}

	/// <summary>
	/// One site's board list: GetBoardTable downloads the first BbsTableUrl address that answers.
	/// </summary>
	public abstract class BbsProvider {
		static BbsProvider() {
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public abstract Encoding Encoding { get; }
		protected abstract string[] BbsTableUrl { get; }
		protected abstract BoardInfo[] ParseBoardTableContent(string text);

		public BoardInfo[] GetBoardTable() {
			WebException error = null;
			// Tried in order; only a WebException moves on to the next address, and an error while
			// parsing the text that was read leaves the method.
			foreach (string url in BbsTableUrl) {
				try {
					// The response is disposed after ParseBoardTableContent returns.
					using (WebResponse res = WebRequest.Create(url).GetResponse())
						return ParseBoardTableContent(new StreamReader(res.GetResponseStream(), Encoding).ReadToEnd());
				} catch (WebException ex) {
					error = ex;
				}
			}
			throw error;
		}
	}

	/// <summary>
	/// Boards of an HTML menu in document order, each under the group heading last seen.
	/// </summary>
	public class HtmlBoardMenuParser {
		public string TableStartingText;
		public string TableClosingText;
		public Regex GroupHtmlExpression;
		public Regex BoardHtmlExpression;

		public BoardInfo[] Parse(string text) {
			// Cuts from the start of TableStartingText, keeping the marker itself; a marker that
			// is absent makes Substring throw.
			if (TableStartingText != null)
				text = text.Substring(text.IndexOf(TableStartingText));
			// Cuts just before TableClosingText, which must then be present too.
			if (TableClosingText != null)
				text = text.Substring(0, text.IndexOf(TableClosingText));
			List<BoardInfo> boards = new List<BoardInfo>();
			string group = null;
			// Both expressions' matches are merged and ordered by position, so each board takes
			// the nearest heading above it; boards before any heading get a null group. The board
			// expression must define "name" and "href" groups.
			IEnumerable<Match> matches = GroupHtmlExpression.Matches(text).Concat(BoardHtmlExpression.Matches(text));
			foreach (Match m in matches.OrderBy(delegate(Match e) { return e.Index; })) {
				if (m.Groups["grpname"].Success)
					group = m.Groups["grpname"].Value;
				else
					boards.Add(new BoardInfo(group, m.Groups["name"].Value, m.Groups["href"].Value));
			}
			return boards.ToArray();
		}
	}

	/// <summary>
	/// A tab-separated board list: "GROUP\t0" starts a group, "\tHOST\tDIR\tNAME" is a board.
	/// </summary>
	public class TextBoardMenuParser {
		public BoardInfo[] Parse(string text) {
			List<BoardInfo> boards = new List<BoardInfo>();
			string group = null;
			foreach (string line in text.Split('\n')) {
				// Trimming '\r' lets CRLF text parse too; lines of any other shape are ignored.
				string[] fields = line.TrimEnd('\r').Split('\t');
				if (fields.Length == 2 && fields[1] == "0")
					group = fields[0];
				else if (fields.Length == 4 && fields[0].Length == 0)
					boards.Add(new BoardInfo(group, fields[3], string.Format("http://{0}/{1}/", fields[1], fields[2])));
			}
			return boards.ToArray();
		}
	}

	public abstract class PostingSession {
		public abstract ArticleDesc ArticleDesc { get; }
		public abstract string Author { get; }
		public abstract string Trip { get; }
		public abstract string Mail { get; }
		public abstract string[] Body { get; }

		/// <summary>
		/// Sends the reply and returns what the site answered.
		/// </summary>
		public string PostMessage(PostingContext context, TimeSpan timeout, IWebProxy proxy) {
			// The context passes from post to post, so what the site set on one post is there for
			// the next.
			return PostMessageImpl(context, timeout, proxy);
		}

		protected abstract string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy);
	}

	/// <summary>
	/// What one post leaves for the next post to the same site.
	/// </summary>
	public class PostingContext {
	}

	public class HttpPostingContext : PostingContext {
		/// <summary>
		/// Form fields and cookies kept between posts to the same site.
		/// </summary>
		public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
		public readonly CookieContainer Cookies = new CookieContainer();
	}
}
