/*
 * Stand-in for the board sites the library talks to (menu.2ch.net and its mirror, cha2.jp,
 * jikkyo.org, *.2ch.net, *.bbspink.com, live-racing.net, jbbs.livedoor.jp), which can't be reached
 * here. It is an HTTP proxy: with http_proxy=http://127.0.0.1:PORT it answers each request by its
 * host and path, from the menus in stubs/data and from threads kept in memory, seeded from
 * stubs/data/threads.txt. Start it with `dotnet run --project stubs/Sites -- PORT`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Nicort.Stubs {
	public class SitesServer {
		const string Shitaraba = "jbbs.livedoor.jp";

		class Topic {
			public string Host, Board, Key, Title;
			/// <summary>name, mail, JST date, ID, body</summary>
			public readonly List<string[]> Comments = new List<string[]>();
		}

		static readonly Dictionary<string, string> Menus = new Dictionary<string, string> {
			{ "menu.2ch.net/bbsmenu.html", "2chmenu.html" },
			{ "menu-mirror.example/2chmenu.html", "2chmenu.html" },
			{ "cha2.jp/browser/myboard.brd", "myboard.brd" },
			{ "jikkyo.org/menu.html", "jikkyo.html" },
		};
		static readonly Regex reSubject = new Regex(@"^/(?<board>.+)/subject\.txt$");
		static readonly Regex reDat = new Regex(@"^/(?<board>.+)/dat/(?<key>\d+)\.dat$");
		static readonly Regex reRawmode = new Regex(@"^/bbs/rawmode\.cgi/(?<board>.+)/(?<key>\d+)/$");
		static readonly string[] FieldSeparator = new string[] { "<>" };
		readonly string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
		readonly List<Topic> topics = new List<Topic>();
		HttpListener listener;

		static SitesServer() {
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		static void Main(string[] args) {
			new SitesServer().Start(int.Parse(args[0]));
			Console.WriteLine("board sites stand-in: set http_proxy=http://127.0.0.1:{0}", args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public SitesServer() {
			Topic topic = null;
			foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "threads.txt"))) {
				if (line.Contains("<>")) {
					topic.Comments.Add(line.Split(FieldSeparator, StringSplitOptions.None));
					continue;
				}
				// "host/board/key title"
				string path = line.Substring(0, line.IndexOf(' '));
				int first = path.IndexOf('/'), last = path.LastIndexOf('/');
				topic = new Topic { Host = path.Substring(0, first), Board = path.Substring(first + 1, last - first - 1), Key = path.Substring(last + 1), Title = line.Substring(path.Length + 1) };
				topics.Add(topic);
			}
		}

		public void Start(int port) {
			listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://+:{0}/", port));
			listener.Start();
			Thread thread = new Thread(delegate() {
				while (listener.IsListening) {
					try {
						Serve(listener.GetContext());
					} catch (Exception ex) {
						Console.Error.WriteLine(ex.Message);
					}
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop() {
			listener.Close();
		}

		void Serve(HttpListenerContext context) {
			string host = context.Request.Url.Host;
			string path = context.Request.Url.AbsolutePath;
			Encoding encoding = Encoding.GetEncoding(host == Shitaraba ? "euc-jp" : "shift_jis");
			if (host == "live-racing.net" && path.StartsWith("/livebbs/"))
				path = path.Substring("/livebbs".Length);
			string text = null;
			string file;
			Match m;
			lock (topics) {
				if (Menus.TryGetValue(host + path, out file))
					text = File.ReadAllText(Path.Combine(dataDir, file));
				else if (context.Request.HttpMethod == "POST" && (path == "/test/bbs.cgi" || path == "/bbs/write.cgi/"))
					text = Post(context, host, encoding);
				else if ((m = reSubject.Match(path)).Success)
					text = Subject(host, m.Groups["board"].Value);
				else if ((m = reDat.Match(path)).Success || (m = reRawmode.Match(path)).Success)
					text = Dat(Find(host, m.Groups["board"].Value, m.Groups["key"].Value), host == Shitaraba);
			}
			// Request headers such as Range and If-Modified-Since are ignored here. Every matched
			// route gets the whole text with status 200, whereas the real dat servers could answer
			// a Range request with only the bytes past the given offset.
			context.Response.StatusCode = text == null ? 404 : 200;
			context.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
			byte[] data = encoding.GetBytes(text ?? "");
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		Topic Find(string host, string board, string key) {
			return topics.Find(delegate(Topic t) { return t.Host == host && t.Board == board && t.Key == key; });
		}

		string Subject(string host, string board) {
			StringBuilder buf = new StringBuilder();
			foreach (Topic t in topics) {
				if (t.Host == host && t.Board == board)
					buf.AppendFormat(host == Shitaraba ? "{0}.cgi,{1}({2})\n" : "{0}.dat<>{1} ({2})\n", t.Key, t.Title, t.Comments.Count);
			}
			return buf.Length > 0 ? buf.ToString() : null;
		}

		/// <summary>
		/// A .dat file, or Shitaraba's rawmode lines with number and ID.
		/// </summary>
		static string Dat(Topic topic, bool rawmode) {
			if (topic == null)
				return null;
			StringBuilder buf = new StringBuilder();
			for (int i = 0; i < topic.Comments.Count; i++) {
				string[] c = topic.Comments[i];
				string title = i == 0 ? topic.Title : "";
				if (rawmode)
					buf.AppendFormat("{0}<>{1}<>{2}<>{3}<>{4}<>{5}<>{6}\n", i + 1, c[0], c[1], c[2], c[4], title, c[3]);
				else
					buf.AppendFormat("{0}<>{1}<>{2}{3}<>{4}<>{5}\n", c[0], c[1], c[2], c[3].Length > 0 ? " ID:" + c[3] : "", c[4], title);
			}
			return buf.ToString();
		}

		/// <summary>
		/// bbs.cgi first answers a confirmation page that sets a cookie and holds a hidden input;
		/// a post carrying both is written. write.cgi (Shitaraba) writes at once.
		/// </summary>
		string Post(HttpListenerContext context, string host, Encoding encoding) {
			Dictionary<string, string> form = new Dictionary<string, string>();
			foreach (string pair in new StreamReader(context.Request.InputStream, Encoding.ASCII).ReadToEnd().Split('&')) {
				int i = pair.IndexOf('=');
				form[pair.Substring(0, i)] = HttpUtility.UrlDecode(pair.Substring(i + 1), encoding);
			}
			bool shitaraba = host == Shitaraba;
			Topic topic = shitaraba ? Find(host, Field(form, "DIR") + "/" + Field(form, "BBS"), Field(form, "KEY")) : Find(host, Field(form, "bbs"), Field(form, "key"));
			string message = Field(form, "MESSAGE");
			if (topic == null || message.Length == 0)
				return Page("ＥＲＲＯＲ！", "ＥＲＲＯＲ：スレッドがないか、本文がありません。");
			if (!shitaraba && (context.Request.Cookies["confirmed"] == null || Field(form, "confirm") != "1")) {
				context.Response.AppendHeader("Set-Cookie", "confirmed=1; path=/");
				return Page("■ 書き込み確認 ■", "<form><input type=hidden name=confirm value=1></form>");
			}
			DateTime jst = DateTime.UtcNow.AddHours(9);
			string date = jst.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "(" + "日月火水木金土"[(int)jst.DayOfWeek] + ")" + jst.ToString(" HH:mm:ss.ff", CultureInfo.InvariantCulture);
			string id = ((uint)(context.Request.RemoteEndPoint.Address + jst.ToString("yyyyMMdd")).GetHashCode()).ToString("x8");
			string name = Field(form, shitaraba ? "NAME" : "FROM");
			string body = HttpUtility.HtmlEncode(message).Replace("\r\n", "<br>");
			topic.Comments.Add(new string[] { name.Length > 0 ? name : "名無しさん", Field(form, shitaraba ? "MAIL" : "mail"), date, id, body });
			return Page("書きこみました。", "書きこみが終わりました。");
		}

		static string Field(Dictionary<string, string> form, string name) {
			string value;
			return form.TryGetValue(name, out value) ? value : "";
		}

		static string Page(string title, string body) {
			return string.Format("<html><head><title>{0}</title></head><body>{1}</body></html>", title, body);
		}
	}
}
