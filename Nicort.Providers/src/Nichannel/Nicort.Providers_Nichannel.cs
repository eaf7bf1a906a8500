/*
 * Site adapters for the bulletin-board viewer. The 2ch, live-racing and Shitaraba services turn
 * board and thread URLs into descriptors, build subject.txt and thread-download addresses, and
 * create a PostingSessionImpl. That session sends a URL-encoded form and folds hidden inputs from
 * the reply back into its fields. The 2ch provider fetches the board menu and hands it to
 * HtmlBoardMenuParser. DatService keeps registered comment logs in a static table keyed by a
 * counter, and each reader it opens is a DatArticlePlayer that releases those comments against the
 * clock; a demo service answers one fixed board and thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Nicort.Providers.Demonstration;
using Nicort.Providers.LiveRacing;
using Nicort.Providers.Nichannel;

namespace Nicort.Providers.Nichannel {
	/// <summary>
	/// Holds one reply: the form fields to send plus the author, mail and body it reports back.
	/// Services may rename or add fields before PostMessageImpl sends them, and the
	/// HttpPostingContext carries cookies and extra fields from one post to the next.
	/// </summary>
	class PostingSessionImpl : PostingSession {
		readonly ArticleDesc articleDesc;
		public readonly string PostingUrl;
		public readonly string RefererUrl;
		readonly string author;
		readonly string trip;
		readonly string mail;
		readonly string[] body;
		/// <summary>
		/// Form fields as plain strings; values are URL-encoded only in AppendFormDataField, and
		/// the send order comes from FieldOrder, not from this dictionary.
		/// </summary>
		readonly Dictionary<string, string> formdata = new Dictionary<string, string>();
		public readonly string UserAgent = "Monazilla/1.00";
		/// <summary>
		/// Writable so a service can switch the charset before posting (Shitaraba sets euc-jp); it
		/// drives both the URL-encoding of each value and the decoding of the reply.
		/// </summary>
		public string EncodingName = "shift_jis";

		internal PostingSessionImpl(ArticleDesc adesc,
		                            string postingUrl, string refererUrl,
		                            string bbsName, string bbsKey,
		                            string author, string mailto,
		                            string[] msg) {
			articleDesc = adesc;
			PostingUrl = postingUrl;
			RefererUrl = refererUrl;

			// A '#' splits the name: "foo#secret" keeps "foo" as Author and leaves Trip null,
			// while a name without '#' gets an empty Trip. The FROM field below still receives the
			// whole string.
			int hashIndex = author.IndexOf('#');
			if (hashIndex < 0) {
				this.author = author;
				this.trip = string.Empty;
			} else {
				this.author = author.Substring(0, hashIndex);
				this.trip = null;
			}
			// An empty name, or one that starts with '#', leaves Author null rather than empty.
			if (string.IsNullOrEmpty(this.author))
				this.author = null;

			this.mail = mailto;
			this.body = msg;

			formdata["bbs"] = bbsName;
			formdata["key"] = bbsKey;
			// Unix seconds of the Chronos clock minus ten minutes; a clock at 1,000,600 s past
			// 1970 gives time=1000000.
			TimeSpan toff = Chronos.UtcNow - TimeSpan.FromMinutes(10) - UnixEpoch;	// 10分前のデータを詰める
			formdata["time"] = ((long)toff.TotalSeconds).ToString();
			formdata["submit"] = "書き込む";
			formdata["FROM"] = author;
			formdata["mail"] = mailto;
			// Body lines are joined with CRLF, so {"a","b"} goes out as "a\r\nb" before encoding.
			formdata["MESSAGE"] = string.Join("\r\n", body);
		}

		public override ArticleDesc ArticleDesc {
			get { return articleDesc; }
		}

		public override string Author {
			get { return author; }
		}

		public override string Trip {
			get { return trip; }
		}

		public override string Mail {
			get { return mail; }
		}

		public override string[] Body {
			get { return body; }
		}
		
		/// <summary>
		/// Reading a missing field throws KeyNotFoundException; writing adds or replaces it.
		/// </summary>
		public string this[string key] {
			get { return formdata[key]; }
			set { formdata[key] = value; }
		}
		
		/// <summary>
		/// Moves a value to a new field name. bef must exist or KeyNotFoundException is thrown, and
		/// an existing aft is overwritten; a second call with the same bef fails because the first
		/// call removed it.
		/// </summary>
		public void ChangeFieldName(string bef, string aft)
		{
			formdata[aft] = formdata[bef];
			formdata.Remove(bef);
		}

		/// <summary>
		/// Sends the form, reads the reply in EncodingName and passes it to UpdateFromHtml, so
		/// hidden inputs in the reply are reused on the next post through the same context. Errors
		/// from GetResponse reach the caller; errors while reading or parsing the reply are printed
		/// and give null.
		/// </summary>
		protected override string PostMessageImpl(PostingContext _context, TimeSpan timeout, IWebProxy proxy) {
			// The context must be an HttpPostingContext, because GetQueryString and CreateRequest
			// read its Fields and Cookies.
			HttpPostingContext context = _context as HttpPostingContext;
			byte[] data = Encoding.GetEncoding(EncodingName).GetBytes(GetQueryString(context));
			HttpWebRequest req = CreateRequest(data, context, timeout, proxy);
			using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
				try {
					Stream stream = res.GetResponseStream();
					StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(EncodingName));
					string readString = reader.ReadToEnd();
					UpdateFromHtml(readString, context);
					return readString;
				} catch (Exception ex) {
					Console.WriteLine(ex);
					return null;
				}
			}
		}

		string GetQueryString(HttpPostingContext context) {
			// POSTのデータ部分
			StringBuilder buf = new StringBuilder();
			// Names in FieldOrder go first, then any other keys; Distinct drops repeats and
			// ContainsKey skips order names that were renamed away. After Shitaraba's renames,
			// only submit and MESSAGE keep their fixed place.
			foreach (string name in FieldOrder.Concat(formdata.Keys).Distinct()) {
				if (formdata.ContainsKey(name))
					AppendFormDataField(buf, name, formdata[name]);
			}
			// Fields picked up from earlier replies are appended last, unless a session field of
			// the same name was already sent.
			foreach (KeyValuePair<string, string> tuple in context.Fields) {
				if (!formdata.ContainsKey(tuple.Key))
					AppendFormDataField(buf, tuple.Key, tuple.Value);
			}
			return buf.ToString();
		}

		/// <summary>
		/// Captures everything between "&lt;input " and the closing '&gt;' of each tag as one
		/// attribute string.
		/// </summary>
		static readonly Regex reInput = new Regex("<input (?<attr>[^>]+)>", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);
		static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1);
		static readonly string[] FieldOrder = new string[] {"submit", "FROM", "mail", "MESSAGE", "bbs", "key", "time"};

		/// <summary>
		/// Pairs are joined with '&amp;' and only the value is URL-encoded in EncodingName, so
		/// field names must already be valid in a URL.
		/// </summary>
		void AppendFormDataField(StringBuilder buf, string name, string value) {
			if (buf.Length > 0)
				buf.Append('&');
			buf.AppendFormat("{0}={1}", name, HttpUtility.UrlEncode(value, Encoding.GetEncoding(EncodingName)));
		}

		void UpdateFormData(string name, string data) {
			formdata[name] = data;
		}

		// データから変更を受ける部分(<input />要素のhidden属性)を取得して更新。
		// 大分雑な実装だが, 今回使うのはinput要素だけしかなく,
		// <input />要素で出現順に規則がある以上, 必要にして十分かと思われる
		void UpdateFromHtml(string html, HttpPostingContext context) {
			// Attributes are split on spaces and then at the first '=', so name="bbs" becomes key
			// "name" with the quoted value "\"bbs\""; the quotes are removed below.
			foreach (Match m in reInput.Matches(html)) {
				if (m.Groups["attr"].Success) {
					Dictionary<string, string> attrs = new Dictionary<string, string>();
					foreach (string kv in m.Groups["attr"].Value.Trim().Split(' ')) {
						int i = kv.IndexOf('=');
						if (i >= 0) {
							string left = kv.Substring(0, i);
							string right = kv.Substring(i + 1);
							attrs[left.ToLower()] = right;
						}
					}

					// A tag lacking a name or value attribute throws KeyNotFoundException, which
					// PostMessageImpl catches and turns into null. Known names overwrite session
					// fields; any other name is stored in context.Fields for later posts.
					string name = attrs["name"].Trim('"');
					string value = HttpUtility.HtmlDecode(attrs["value"].Trim('"'));
					if (formdata.ContainsKey(name))
						formdata[name] = value;
					else
						context.Fields[name] = value;
				}
			}
		}

		/// <summary>
		/// Writes the body before returning, so the caller only has to call GetResponse. Redirects
		/// are not followed, the connection is not kept alive, and one timeout covers the request
		/// and the stream reads and writes. The context's cookie container is shared, so cookies
		/// set by one reply go out with the next post.
		/// </summary>
		HttpWebRequest CreateRequest(byte[] data, HttpPostingContext context, TimeSpan timeout, IWebProxy proxy) {
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PostingUrl);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.ContentLength = data.Length;
			req.UserAgent = UserAgent;
			req.Referer = RefererUrl;
			req.KeepAlive = false;
			req.Timeout = (int)timeout.TotalMilliseconds;
			req.ReadWriteTimeout = req.Timeout;
			req.AllowAutoRedirect = false;
			req.CookieContainer = context.Cookies;
			// A null proxy leaves the request's default proxy in place.
			if (proxy != null)
				req.Proxy = proxy;

			using (Stream writer = req.GetRequestStream()) {
				writer.Write(data, 0, data.Length);
				writer.Flush();
				writer.Close();
			}
			return req;
		}
	}
}

namespace Nicort.Providers.Nichannel {
	/// <summary>
	/// Service for 2ch.net and bbspink.com boards: threads are read as .dat files, menus come from
	/// subject.txt, and replies go to /test/bbs.cgi. Both host families are keyed under the 2ch.net
	/// domain.
	/// </summary>
	[DiFramework.Injectable]
	class BbsServiceImpl : BbsService {
		public override int CommentCountLimit {
			get {
				return 1000;
			}
		}

		public override string Domain {
			get { return "2ch.net"; }
		}

		public override Encoding Encoding {
			get {
				return Encoding.GetEncoding("shift_jis");
			}
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			// The host must end with .2ch.net or .bbspink.com; a bare 2ch.net host does not match.
			if (!location.Host.EndsWith("." + Domain) && !location.Host.EndsWith(".bbspink.com")) {
				bdesc = null;
				adesc = null;
				return false;
			}
			// The segment count picks the case: "/news/" gives ["news"], a board.
			// "/test/read.cgi/news/1234567890/" gives four segments, with the board at index 2 and
			// the thread key at 3. A fifth trailing segment such as "50-" is accepted and ignored.
			string[] parts = location.AbsolutePath.Trim('/').Split('/');
			switch (parts.Length) {
				case 1:
					bdesc = new BoardDesc(new BoardKey(Domain, parts[0]),
					                      GetRunningHost(location.Host, parts[0]),
					                      parts[0]);
					adesc = null;
					return true;
				case 4:
				case 5:
					bdesc = new BoardDesc(new BoardKey(Domain, parts[2]),
					                      GetRunningHost(location.Host, parts[2]),
					                      parts[2]);
					adesc = new ArticleDesc(new ArticleKey(Domain, parts[2], parts[3]),
					                        GetRunningHost(location.Host, parts[2]),
					                        parts[2],
					                        parts[3]);
					return true;
				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		/// <summary>
		/// Returns the host unchanged; the board name plays no part.
		/// </summary>
		static string GetRunningHost(string host, string board) {
			return host;
		}

		protected override string GetArticleMenuUrl(BoardDesc desc) {
			return string.Format("http://{0}/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
		}

		/// <summary>
		/// Takes the first two WebEntityUrl segments as board and thread key and reads
		/// host/board/dat/key.dat in Shift_JIS.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			string url = string.Format("http://{0}/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, parts[0], parts[1]);
			return new ArticleReaderImpl(new Uri(url), Encoding);
		}

		/// <summary>
		/// data must hold at least three entries, or indexing throws IndexOutOfRangeException.
		/// </summary>
		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommentContentsImpl(Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment);
		}

		/// <summary>
		/// The board and key segments of WebEntityUrl fill the bbs and key fields. Posting goes to
		/// /test/bbs.cgi?guid=ON, with the thread's read.cgi page as referer.
		/// </summary>
		protected sealed override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			//にちゃんの場合はbbsCgiUri, articleUriをそのまま使える
			string postingUrl = GetPostingUrl(desc);
			string refererUrl = GetRefererUrlForPosting(desc);
			return new PostingSessionImpl(desc, postingUrl, refererUrl, parts[0], parts[1], author, mailto, body);
		}

		protected string GetPostingUrl(ArticleDesc desc) {
			return string.Format("http://{0}/test/bbs.cgi?guid=ON", desc.WebEntityUrl.Host);
		}

		protected string GetRefererUrlForPosting(ArticleDesc desc) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			return string.Format("http://{0}/test/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, parts[0], parts[1]);
		}
	}
}

namespace Nicort.Providers.Nichannel {
	/// <summary>
	/// Downloads the 2ch board menu page and turns it into BoardInfo entries.
	/// </summary>
	[DiFramework.Injectable]
	class BbsProviderImpl : BbsProvider {
		/// <summary>
		/// Group headings are bold text; only the inner text is captured.
		/// </summary>
		static readonly Regex reGroup = new Regex(@"<B>(?<grpname>[^<]+)</B>", RegexOptions.ExplicitCapture);
		/// <summary>
		/// Board links carry unquoted HREF values that end at a space or '&gt;', and the closing
		/// tag may be &lt;/A&gt; or &lt;/a&gt;.
		/// </summary>
		static readonly Regex reCategory = new Regex(@"<A HREF=(?<href>[^ >]+)>(?<name>[^<]+)</(A|a)>", RegexOptions.ExplicitCapture);

		public override Encoding Encoding {
			get { return Encoding.GetEncoding("shift_jis"); }
		}
		
		protected override string[] BbsTableUrl {
			get {
				// An appSettings entry named 2chbbsmenu replaces both built-in menu addresses with
				// that single address.
				string custom = ConfigurationSettings.AppSettings["2chbbsmenu"];
				return custom != null ? new string[] {custom} : new string[] {
					"http://menu.2ch.net/bbsmenu.html",
					"http://menu-mirror.example/2chmenu.html",		
				};
			}
		}
		
		public override string ToString() {
			return "2ch.net";
		}

		/// <summary>
		/// These settings go to HtmlBoardMenuParser along with the two expressions above: the start
		/// text is the first absolute anchor and the end text is a &lt;/font&gt; tag.
		/// </summary>
		protected override BoardInfo[] ParseBoardTableContent(string text) {
			var parser = new HtmlBoardMenuParser();
			parser.TableStartingText = "<A HREF=http";
			parser.TableClosingText = "</font>";
			parser.GroupHtmlExpression = reGroup;
			parser.BoardHtmlExpression = reCategory;
			return parser.Parse(text);
		}
	}
}

namespace Nicort.Providers.LiveRacing {
	/// <summary>
	/// Service for live-racing.net. Its boards live under /livebbs/ but otherwise use the same dat
	/// files, subject.txt and posting form as 2ch, so it reuses the Nichannel reader and
	/// PostingSessionImpl.
	/// </summary>
	[DiFramework.Injectable]
	class BbsServiceImpl : BbsService {
		public override string Domain {
			get {
				return "live-racing.net";
			}
		}

		public override int CommentCountLimit {
			get {
				return 1000;
			}
		}

		public override Encoding Encoding {
			get {
				return Encoding.GetEncoding("shift_jis");
			}
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			// Only the exact host matches; subdomains are rejected.
			if (location.Host != Domain) {
				bdesc = null;
				adesc = null;
				return false;
			}
			// "/livebbs/f1/" gives two segments, with the board at index 1.
			// "/livebbs/test/read.cgi/f1/123/" gives five, with the board at 3 and the key at 4.
			// One extra trailing segment is accepted in each case.
			string[] parts = location.AbsolutePath.Trim('/').Split('/');
			switch (parts.Length) {
				case 2:
				case 3:
					bdesc = new BoardDesc(new BoardKey(Domain, parts[1]), location.Host, parts[1]);
					adesc = null;
					return true;
				case 5:
				case 6:
					bdesc = new BoardDesc(new BoardKey(Domain, parts[3]), location.Host, parts[3]);
					adesc = new ArticleDesc(new ArticleKey(Domain, parts[3], parts[4]), location.Host, parts[3], parts[4]);
					return true;
				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		protected override string GetArticleMenuUrl(BoardDesc desc) {
			return string.Format("http://{0}/livebbs/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
		}

		/// <summary>
		/// Board and key come from the first two segments of the key's permanent URL, not of
		/// WebEntityUrl.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc) {
			string[] parts = desc.Key.PermanentUrl.AbsolutePath.Trim('/').Split('/');
			string url = string.Format("http://{0}/livebbs/{1}/dat/{2}.dat", desc.WebEntityUrl.Host, parts[0], parts[1]);
			return new Nichannel.ArticleReaderImpl(new Uri(url), Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommentContentsImpl(Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment);
		}

		/// <summary>
		/// Board and key for the form come from the first two WebEntityUrl segments; the posting
		/// URL carries no guid parameter.
		/// </summary>
		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');

			string postingUrl = GetPostingUrl(desc);
			string refererUrl = GetRefererUrlForPosting(desc);
			return new Nichannel.PostingSessionImpl(desc, postingUrl, refererUrl, parts[0], parts[1], author, mailto, body);
		}

		protected string GetPostingUrl(ArticleDesc desc) {
			return string.Format("http://{0}/livebbs/test/bbs.cgi", desc.WebEntityUrl.Host);
		}

		protected string GetRefererUrlForPosting(ArticleDesc desc) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			return string.Format("http://{0}/livebbs/test/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, parts[0], parts[1]);
		}
	}
}

namespace Nicort.Providers{
	/// <summary>
	/// Replays a fixed list of comments: a comment is released once its Time plus timeOffset has
	/// passed on the Chronos clock, so timeOffset maps log time onto wall time. Pausing freezes
	/// PlayTime, and Play pushes the offset forward by the paused span; lock(this) guards the
	/// shared state.
	/// </summary>
	public class DatArticlePlayer : ArticleReader {
		readonly Article article;
		readonly Comment[] comments;
		
		/// <summary>
		/// Index of the next comment to hand out; every comment before it has already been
		/// returned.
		/// </summary>
		int readCount = 0;
		DateTime pauseTime;
		TimeSpan timeOffset;

		public DatArticlePlayer(Article article, Comment[] comments, TimeSpan offset) {
			this.article = article;
			this.comments = comments;
			this.timeOffset = offset;
			// Starts paused so that pauseTime is set before the first Play adds the pause length
			// to the offset.
			Pause();
		}
		
		protected override void DisposeImpl() {
		}

		public bool Playing { get; private set; }

		/// <summary>
		/// The log time now being played: the clock minus the offset while playing, frozen at the
		/// pause moment while paused.
		/// </summary>
		public DateTime PlayTime {
			get {
				lock (this)
					return Playing ? (Chronos.UtcNow - timeOffset) : (pauseTime - timeOffset);
			}
		}
		
		/// <summary>
		/// The next call replays from the first comment. The offset is kept, so every comment
		/// already past its time comes out together.
		/// </summary>
		public override void Reset() {
			this.readCount = 0;
		}

		public void Play() {
			lock (this) {
				// Shifts the offset by the paused span. After a 30 s pause, a comment that was due
				// 10 s after the pause is now due 10 s after this call.
				timeOffset += Chronos.UtcNow - pauseTime;
				Playing = true;
			}
		}

		public void Pause() {
			lock (this) {
				Playing = false;
				pauseTime = Chronos.UtcNow;
			}
		}

		/// <summary>
		/// Returns the comments whose time has come, in array order, and stops at the first one
		/// still in the future. A later comment with an earlier time therefore waits behind it.
		/// </summary>
		public override CommentArchive GetNewComments() {
			CommentArchive ca = new CommentArchive();
			ca.RequestTime = Chronos.UtcNow;
			lock (this) {
				// ServerTime is always set to the play time, so the clock-change flag is raised on
				// every call.
				ca.ServerClockChanged = true;
				ca.ServerTime = PlayTime;
				ca.ResponseTime = Chronos.UtcNow;
				if (Playing) {
					while (readCount < comments.Length) {
						Comment comment = comments[readCount];
						// The first comment is taken whatever its time; from the second on, each
						// waits until Time + timeOffset reaches the clock.
						if (readCount > 0 && comment.Time + timeOffset > Chronos.UtcNow) {
							// 最初のコメントをプレイしはじめたら時刻順に流し始めます.
							break;
						}
						
						ca.Add(comment);
						readCount += 1;
					}
				}
			}
			
			return ca;
		}
		
	}
}

namespace Nicort.Providers{
	/// <summary>
	/// Serves comment logs registered in memory as playable threads. Each set gets an address
	/// ending in its id, parsing that address yields board &lt;id&gt; with thread 0, and opening
	/// the thread starts a DatArticlePlayer aligned to the set's arrival time.
	/// </summary>
	[DiFramework.Injectable]
	public class DatService : Service {
		/// <summary>
		/// Static and shared by every instance; ids come from seedId, start at 1 and are not
		/// reused.
		/// </summary>
		static readonly Dictionary<int, DatInfo> dict = new Dictionary<int, DatInfo>();
		static int seedId = 1;

		class DatInfo {
			public Comment[] Comments;
			public DateTime PlayOrigin;
		}
		
		/// <summary>
		/// Holds the most recently opened player; each new open replaces it.
		/// </summary>
		public static volatile DatArticlePlayer LastPlayer = null;

		public override string Domain {
			get { return "dat.nicort.jp"; }
		}
		
		public override int CommentCountLimit {
			get { return Int32.MaxValue; }
		}

		public override bool NeedScheduling {
			get { return false; }
		}

		public override int MaximumReadParallelism {
			get { return 1; }
		}

		/// <summary>
		/// The minimum and maximum read intervals are both two seconds, so the player is polled at
		/// a fixed pace, one read at a time.
		/// </summary>
		public override TimeSpan MinimumReadInterval {
			get { return TimeSpan.FromSeconds(2); }
		}

		public override TimeSpan MaximumReadInterval {
			get { return TimeSpan.FromSeconds(2); }
		}

		/// <summary>
		/// Registers a comment set and returns its address; the first call yields an address ending
		/// in /1. arrival is the log time that playback starts from.
		/// </summary>
		public static Uri RegisterDataSet(Comment[] comment, DateTime arrival) {
			int id = seedId++;
			dict.Add(id, new DatInfo { Comments = comment, PlayOrigin = arrival });
			return new Uri("http://dat.nicort.jp/" + id);
		}

		/// <summary>
		/// The last path segment must parse as an int; removing an id that is not registered does
		/// nothing.
		/// </summary>
		public static void ReleaseDataSet(Uri url) {
			int id = Int32.Parse(url.AbsolutePath.Split('/').Last());
			dict.Remove(id);
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			if (location.Host != Domain) {
				bdesc = null;
				adesc = null;
				return false;
			}
			
			// The last segment is the id, so "/3" gives board "3" with thread "0". A trailing
			// slash or a non-numeric segment makes Int32.Parse throw, and the id is not checked
			// against the table here.
			int id = Int32.Parse(location.AbsolutePath.Split('/').Last());
			BoardKey key = new BoardKey(this, id.ToString());
			ArticleKey akey = new ArticleKey(key, "0");
			bdesc = new BoardDesc(key, Domain, id.ToString());
			adesc = new ArticleDesc(akey, Domain, id.ToString(), "0");
			return true;
		}

		/// <summary>
		/// Every board lists exactly one thread, numbered 0.
		/// </summary>
		protected override ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime) {
			serverTime = null;

			ArticleDesc adesc = new ArticleDesc(new ArticleKey(desc.Key, "0"), Domain, desc.Name, "0");
			return new ArticleInfo[] {
				new ArticleInfo(this, adesc, "DAT再生スレ", 0, null),
			};
		}

		/// <summary>
		/// The first WebEntityUrl segment is the registered id, and a released id throws
		/// KeyNotFoundException. The offset now − PlayOrigin makes a comment at PlayOrigin + 30 s
		/// come out 30 s after this call.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc) {
			Article article = GetArticle(desc);
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			int id = int.Parse(parts[0]);
			DatInfo dat = dict[id];
			DatArticlePlayer player = new DatArticlePlayer(article, dat.Comments, Chronos.UtcNow - dat.PlayOrigin);
			LastPlayer = player;
			player.Play();
			return player;
		}

		protected override ArticleReader CreateArticleReaderImpl(Stream stream) {
			throw new NotSupportedException();
		}

		protected override CommentContents ExtractCommentContentsImpl(Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		/// <summary>
		/// Replayed logs take no replies, so null is returned.
		/// </summary>
		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			return null;
		}
	}
}

namespace Nicort.Providers.Demonstration {
	/// <summary>
	/// Offline demo service: one fixed board, demo1, with thread 1, both reported on localhost.
	/// Every comment counts as Normal, and posting is not supported.
	/// </summary>
	[DiFramework.Injectable]
	class BbsServiceImpl : Service {
		readonly BoardDesc myBoardDesc = new BoardDesc(new BoardKey("demo.nicort.jp", "demo1"), "localhost", "demo1");
		readonly ArticleDesc myArticleDesc = new ArticleDesc(new ArticleKey("demo.nicort.jp", "demo1", "1"), "localhost", "demo1", "1");

		public override string Domain {
			get { return "demo.nicort.jp"; }
		}

		protected override ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime) {
			serverTime = null;
			return new ArticleInfo[] { new ArticleInfo(this, myArticleDesc, "デモスレ", 0, null) };
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			if (location.Host != Domain) {
				bdesc = null;
				adesc = null;
				return false;
			}
			// Any one-segment path gives the board, including the bare root, which splits to [""].
			// Any two-segment path gives the fixed thread, whatever the names.
			string[] parts = location.AbsolutePath.Trim('/').Split('/');
			switch (parts.Length) {
				case 1:
					bdesc = myBoardDesc;
					adesc = null;
					return true;
				case 2:
					bdesc = myBoardDesc;
					adesc = myArticleDesc;
					return true;
				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc) {
			return new ArticleReaderImpl();
		}

		protected override ArticleReader CreateArticleReaderImpl(Stream stream) {
			throw new NotSupportedException();
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return CommentType.Normal;
		}

		protected override CommentContents ExtractCommentContentsImpl(Comment comment) {
			// Only the comment and its time are filled; every other part stays null.
			return new CommentContents(comment, null, null, null, null, null, comment.Time, null);
		}

		protected sealed override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			throw new NotSupportedException();
		}
	}
}

namespace Nicort.Providers.Shitaraba {
	/// <summary>
	/// Service for Shitaraba boards in EUC-JP, where a board is a category/number pair. Threads
	/// come from rawmode.cgi, and replies reuse PostingSessionImpl with Shitaraba's field names.
	/// </summary>
	[DiFramework.Injectable]
	class BbsServiceImpl : BbsService {
		public override string Domain {
			get { return "jbbs.livedoor.jp"; }
		}

		public override int CommentCountLimit {
			get {
				return 1000;
			}
		}

		public override Encoding Encoding {
			get { return Encoding.GetEncoding("euc-jp"); }
		}

		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {
			if (location.Host != Domain) {
				bdesc = null;
				adesc = null;
				return false;
			}
			// "/sports/1234/" gives board "sports/1234". "/bbs/read.cgi/sports/1234/5678/" gives
			// five segments: the board comes from indexes 2 and 3 and thread 5678 from index 4. A
			// sixth trailing segment is accepted.
			string[] parts = location.AbsolutePath.Trim('/').Split('/');
			switch (parts.Length) {
				case 2: // 新しいURL 板
					string boardName = parts[0] + "/" + parts[1];
					bdesc = new BoardDesc(new BoardKey(Domain, boardName), location.Host, boardName);
					adesc = null;
					return true;
				case 5:
				case 6: // 新しいURL スレ
					boardName = parts[2] + "/" + parts[3];
					bdesc = new BoardDesc(new BoardKey(Domain, boardName), location.Host, boardName);
					adesc = new ArticleDesc(new ArticleKey(Domain, boardName, parts[4]), location.Host, boardName, parts[4]);
					return true;
				default:
					bdesc = null;
					adesc = null;
					return false;
			}
		}

		protected override string GetArticleMenuUrl(BoardDesc desc) {
			return string.Format("http://{0}/{1}/subject.txt", desc.WebEntityUrl.Host, desc.Name);
		}

		/// <summary>
		/// The first three segments of the permanent URL fill
		/// rawmode.cgi/&lt;0&gt;/&lt;1&gt;/&lt;2&gt;/.
		/// </summary>
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc) {
			string[] parts = desc.Key.PermanentUrl.AbsolutePath.Trim('/').Split('/');
			string url = string.Format("http://{0}/bbs/rawmode.cgi/{1}/{2}/{3}/", desc.WebEntityUrl.Host, parts[0], parts[1], parts[2]);
			return new Nichannel.ArticleReaderImpl(new Uri(url), Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], true);
		}

		protected override CommentContents ExtractCommentContentsImpl(Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment);
		}

		/// <summary>
		/// WebEntityUrl segments 0, 1 and 2 become DIR, BBS and KEY. The renames must run after the
		/// constructor has filled the lowercase names, and only once each; submit and MESSAGE keep
		/// their names.
		/// </summary>
		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			string postingUrl = GetPostingUrl(desc);
			string refererUrl = GetRefererUrlForPosting(desc);
			Nichannel.PostingSessionImpl session = new Nichannel.PostingSessionImpl(desc, postingUrl, refererUrl, parts[1], parts[2], author, mailto, body);
			// Switches the session to EUC-JP so the form is encoded, and the reply decoded, in the
			// board's charset.
			session.EncodingName = this.Encoding.WebName;
			session["DIR"] = parts[0];
			session.ChangeFieldName("bbs", "BBS");
			session.ChangeFieldName("key", "KEY");
			session.ChangeFieldName("time", "TIME");
			session.ChangeFieldName("FROM", "NAME");
			session.ChangeFieldName("mail", "MAIL");
			return session;
		}

		/// <summary>
		/// One posting address serves every board; only the DIR, BBS and KEY fields identify where
		/// the reply goes.
		/// </summary>
		protected string GetPostingUrl(ArticleDesc desc) {
			return "http://jbbs.livedoor.jp/bbs/write.cgi/";
		}

		protected string GetRefererUrlForPosting(ArticleDesc desc) {
			string[] parts = desc.WebEntityUrl.AbsolutePath.Trim('/').Split('/');
			return string.Format("http://{0}/bbs/read.cgi/{1}/{2}/{3}/", desc.WebEntityUrl.Host, parts[0], parts[1], parts[2]);
		}
	}
}
