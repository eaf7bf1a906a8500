/*
 * Board-menu provider for cha2: downloads one board list file in Shift_JIS and parses it with
 * TextBoardMenuParser rather than an HTML parser.
 */
using System.Text;

namespace Nicort.Providers.ChatChannel {
	[DiFramework.Injectable]
	class BbsProviderImpl : BbsProvider {
		public override Encoding Encoding {
			get { return Encoding.GetEncoding("shift_jis"); }
		}
		
		protected override string[] BbsTableUrl {
			get { return new[] { "http://cha2.jp/browser/myboard.brd" }; }
		}

		public override string ToString() {
			return "cha2.net";
		}

		protected override BoardInfo[] ParseBoardTableContent(string text) {
			var parser = new TextBoardMenuParser();
			return parser.Parse(text);
		}
	}
}
