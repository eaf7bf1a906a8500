/*
 * The demo service's reader: it makes up one comment for every second since it was created.
 */
using System;

namespace Nicort.Providers.Demonstration {
	class ArticleReaderImpl : ArticleReader {
		readonly DateTime origin = Chronos.UtcNow;
		int count = 0;

		protected override void DisposeImpl() {
		}

		public override void Reset() {
			count = 0;
		}

		public override CommentArchive GetNewComments() {
			CommentArchive ca = new CommentArchive();
			ca.RequestTime = Chronos.UtcNow;
			while (count < (int)(ca.RequestTime - origin).TotalSeconds) {
				count++;
				DateTime time = origin.AddSeconds(count);
				ca.Add(new Comment(count, time, new string[] { "デモコメント " + count }, new string[] { "デモ", "", time.ToString("u") }, CommentType.Normal));
			}
			ca.ResponseTime = Chronos.UtcNow;
			return ca;
		}
	}
}
