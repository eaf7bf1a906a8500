/*
 * Board-menu provider for jikkyo.org: it fetches one Shift_JIS menu page and hands it to
 * HtmlBoardMenuParser. Group headings are bold text wrapped in <BR> tags, and each board is an
 * anchor whose unquoted HREF holds its address; no start or end markers are set.
 */
using System.Text;
using System.Text.RegularExpressions;
using Nicort.Providers.Demonstration;
using Nicort.Providers.Nichannel;

namespace Nicort.Providers.Jikkyo {
	[DiFramework.Injectable]
	class BbsProviderImpl : BbsProvider {
		static readonly Regex reGroup = new Regex(@"<BR><B>(?<grpname>[^<]+)</B><BR>");
		static readonly Regex reCategory = new Regex(@"<A HREF=(?<href>[^>]+)>(?<name>[^<]+)</A>");

		protected override string[] BbsTableUrl {
			get {
				return new string[] {
					"http://jikkyo.org/menu.html",
				};
			}
		}
		
		public override Encoding Encoding {
			get { return Encoding.GetEncoding("shift_jis"); }
		}
		
		public override string ToString() {
			return "jikkyo.org";
		}

		protected override BoardInfo[] ParseBoardTableContent(string text) {
			var parser = new HtmlBoardMenuParser();
			parser.GroupHtmlExpression = reGroup;
			parser.BoardHtmlExpression = reCategory;
			return parser.Parse(text);
		}
	}
}
