/*
 * Reading 2ch-style threads: ArticleReaderImpl parses .dat files and Shitaraba rawmode output,
 * and NichannelUtil tells the type of a comment and splits it into its parts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Nicort.Providers.Nichannel {
	/// <summary>
	/// Reads "name&lt;&gt;mail&lt;&gt;date ID:xxx&lt;&gt;body&lt;&gt;title" dat lines (numbered by line) and
	/// "num&lt;&gt;name&lt;&gt;mail&lt;&gt;date&lt;&gt;body&lt;&gt;title&lt;&gt;id" rawmode lines, from a URL downloaded
	/// again on each call or from a saved file. Each call returns the comments after the last one
	/// returned.
	/// </summary>
	class ArticleReaderImpl : ArticleReader {
		static readonly Regex reDate = new Regex(@"^(?<d>\d+/\d+/\d+)[^ ]* (?<t>[\d:.]+)", RegexOptions.ExplicitCapture);
		static readonly string[] FieldSeparator = new string[] { "<>" };
		static readonly string[] LineSeparator = new string[] { "<br>" };
		static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
		readonly Uri url;
		readonly Encoding encoding;
		readonly string savedText;
		int lastNumber = 0;

		public ArticleReaderImpl(Uri url, Encoding encoding) {
			this.url = url;
			this.encoding = encoding;
		}

		public ArticleReaderImpl(Stream stream, Encoding encoding) {
			savedText = new StreamReader(stream, encoding).ReadToEnd();
		}

		protected override void DisposeImpl() {
		}

		public override void Reset() {
			lastNumber = 0;
		}

		public override CommentArchive GetNewComments() {
			CommentArchive ca = new CommentArchive();
			ca.RequestTime = Chronos.UtcNow;
			string text = savedText;
			if (url != null) {
				using (WebResponse res = WebRequest.Create(url).GetResponse()) {
					ca.ServerTime = Utility.GetServerTime(res);
					text = new StreamReader(res.GetResponseStream(), encoding).ReadToEnd();
				}
			}
			ca.ResponseTime = Chronos.UtcNow;

			int lineNumber = 0;
			foreach (string line in text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
				lineNumber++;
				string[] fields = line.Split(FieldSeparator, StringSplitOptions.None);
				// rawmode lines carry their own number in front and the ID at the end
				bool rawmode = fields.Length >= 7;
				int number = rawmode ? int.Parse(fields[0]) : lineNumber;
				if (number <= lastNumber)
					continue;
				string[] data = rawmode ? new string[] { fields[1], fields[2], fields[3], fields[6] } : new string[] { fields[0], fields[1], fields[2] };
				string[] body = fields[rawmode ? 4 : 3].Split(LineSeparator, StringSplitOptions.None).Select(delegate(string e) { return e.Trim(); }).ToArray();
				CommentType type = NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], rawmode);
				ca.Add(new Comment(number, ParseTime(data[2], ca.RequestTime), body, data, type));
				lastNumber = number;
			}
			return ca;
		}

		/// <summary>
		/// "2024/01/02(火) 12:34:56.78 ID:xxx" in JST as UTC; a date that does not parse gives fallback.
		/// </summary>
		internal static DateTime ParseTime(string date, DateTime fallback) {
			Match m = reDate.Match(date);
			DateTime time;
			if (m.Success && DateTime.TryParse(m.Groups["d"].Value + " " + m.Groups["t"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
				return time - JstOffset;
			return fallback;
		}
	}

	static class NichannelUtil {
		/// <summary>
		/// "NAME &lt;/b&gt;◆TRIP &lt;b&gt;" as the dat gives a name with a trip.
		/// </summary>
		static readonly Regex reTrip = new Regex(@"^(?<author>.*?) *</b>◆(?<trip>[^ <]+) *<b>$", RegexOptions.ExplicitCapture);
		static readonly Regex reId = new Regex(@"ID:(?<id>[^ ]+)", RegexOptions.ExplicitCapture);

		public static CommentType CheckCommentType(int number, string name, string mail, string date, bool shitaraba) {
			CommentType type = CommentType.Normal;
			// 2ch replaces every field of a deleted comment with "あぼーん"; Shitaraba puts "＜削除＞" in the name.
			if (shitaraba ? name == "＜削除＞" : date == "あぼーん")
				type |= CommentType.T1_IsDeleted;
			if (mail.Contains("sage"))
				type |= CommentType.T2_IsSage;
			// past 1000 only the board's own notice that the thread is full is written
			if (number > 1000)
				type |= CommentType.T4_IsSystem;
			return type;
		}

		public static CommentContents ExtractCommentContents(Comment comment) {
			string author = comment.Data[0];
			string trip = null;
			Match m = reTrip.Match(author);
			if (m.Success) {
				author = m.Groups["author"].Value;
				trip = m.Groups["trip"].Value;
			}
			Match id = reId.Match(comment.Data[2]);
			string hash = comment.Data.Length > 3 ? comment.Data[3] : (id.Success ? id.Groups["id"].Value : null);
			return new CommentContents(comment, comment.Number, author, trip, comment.Data[1], string.Join(Environment.NewLine, comment.Body), comment.Time, hash);
		}
	}
}
