/*
 * Checks the first start: one unreadable seeded row per table, a startup shortcut to the
 * executable, and the fetch timer running. It then checks that a restart lists the stored paths.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ThrowInPod.Tests
{
	public class StartTests : AppTest
	{
		[Fact]
		public void FirstStartSeedsTheDatabaseAndShortcut_LaterStartListsStoredPaths()
		{
			var icals = Get<CheckedListBox>("ical_list");
			var feeds = Get<CheckedListBox>("feed_list");
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ical_path WHERE readable = 0"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM img_path WHERE readable = 0"));
			Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { icals.Items.Count, feeds.Items.Count, icals.CheckedItems.Count, feeds.CheckedItems.Count });
			Assert.Equal(Application.ExecutablePath, File.ReadAllLines(Lnk)[0]);
			Assert.True(Get<System.Timers.Timer>("fetch_timer").Enabled);

			Drop(icals, DataFormats.Text, "stored.ics");
			// Exits, removes the shortcut and starts again on the same database.
			Dispose();
			File.Delete(Lnk);
			form = Start();

			icals = Get<CheckedListBox>("ical_list");
			Assert.Equal(new object[] { "stored.ics" }, icals.CheckedItems.Cast<object>());
			// With the database already present, the shortcut is not written again.
			Assert.False(File.Exists(Lnk));
		}
	}
}
