/*
 * Serves calendars, feeds and images over HTTP from this process, then presses the sync controls.
 * It checks which files were requested, in what order, and what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ThrowInPod.Tests
{
	// Syncs against calendars, feeds and images that the test serves itself on 127.0.0.1.
	public class SyncTests : AppTest
	{
		/// <summary>
		/// Served bodies by file name, filled by each test before syncing.
		/// </summary>
		readonly Dictionary<string, string> files = new Dictionary<string, string>();
		/// <summary>
		/// Request names in arrival order, written on the server thread under a lock.
		/// </summary>
		readonly List<string> asked = new List<string>();
		readonly HttpListener listener = new HttpListener();
		readonly string url;

		public SyncTests()
		{
			// Binding port 0 lets the system pick a free port. The port is released again so the
			// HTTP listener can take it.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		// Answers each request with the file of that name, else 404, and notes what was asked; ends when the listener closes.
		void Serve()
		{
			try
			{
				while (true)
				{
					var context = listener.GetContext();
					var name = context.Request.Url.AbsolutePath.TrimStart('/');
					lock (asked) asked.Add(name);
					if (files.ContainsKey(name))
					{
						var body = Encoding.UTF8.GetBytes(files[name]);
						context.Response.OutputStream.Write(body, 0, body.Length);
					}
					else
					{
						context.Response.StatusCode = 404;
					}
					// Closing the response sends it, including the 404 case with no body.
					context.Response.Close();
				}
			}
			catch (Exception) { }
		}

		public override void Dispose()
		{
			base.Dispose();
			// Closing the listener makes GetContext throw, which ends Serve.
			listener.Close();
		}

		// Presses a sync button or menu item and waits until each named button is disabled and enabled again.
		void Sync(string press, params string[] buttons)
		{
			// Handlers are hooked before the click so no change is missed. The second change means
			// the button was disabled and then enabled, so the sync has ended.
			var done = buttons.Select(name =>
			{
				var ended = new ManualResetEventSlim();
				var changes = 0;
				Get<Button>(name).EnabledChanged += (s, e) => { if (++changes == 2) ended.Set(); };
				return ended;
			}).ToList();
			// Cleared before the click so that asked holds only this sync's requests.
			asked.Clear();
			Click(press);
			Assert.All(done, ended => Assert.True(ended.Wait(30000)));
		}

		void Add(string list, string path)
		{
			Drop(Get<CheckedListBox>(list), DataFormats.Text, path);
		}

		[Fact]
		public void SyncCalendarsFetchesTheReadableOnesUntilADownloadFails()
		{
			var dir = Path.Combine(Path.GetTempPath(), "Calendars");
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			var local = Path.GetTempFileName();
			File.WriteAllText(local, "local calendar");
			files["a.ics"] = "served calendar";
			files["d.ics"] = "never fetched";
			Add("ical_list", url + "a.ics");
			Add("ical_list", local);
			Add("ical_list", url + "off.ics");
			// Items are the seeded entry, a.ics, the local file and off.ics, so index 3 turns
			// off.ics off.
			Get<CheckedListBox>("ical_list").SetItemChecked(3, false);

			Sync("sync_ical", "sync_ical");
			// Saved names follow the row id: a.ics is the second row and the local file the third.
			Assert.Equal("served calendar", File.ReadAllText(Path.Combine(dir, "i_potton_icalid_2.ics")));
			Assert.Equal("local calendar", File.ReadAllText(Path.Combine(dir, "i_potton_icalid_3.ics")));
			// The local file is copied without a request, and the unchecked entries are never
			// asked for.
			Assert.Equal(new[] { "a.ics" }, asked);
			var tray = Get<NotifyIcon>("app_tray");
			Assert.Equal("iPodが接続されていませんでした", tray.BalloonTipText);

			tray.BalloonTipText = "";
			// Turning the local file off removes its earlier copy from the folder, as checked
			// below.
			Get<CheckedListBox>("ical_list").SetItemChecked(2, false);
			Add("ical_list", url + "missing.ics");
			Add("ical_list", url + "d.ics");
			Sync("sync_ical", "sync_ical");
			// The 404 for missing.ics stops the run, so d.ics is never asked for and no balloon is
			// shown.
			Assert.Equal(new[] { "a.ics", "missing.ics" }, asked);
			Assert.Equal("", tray.BalloonTipText);
			Assert.False(File.Exists(Path.Combine(dir, "i_potton_icalid_3.ics")));

			files["missing.ics"] = "found";
			Sync("sync_ical", "sync_ical");
			// Once missing.ics is served, the run reaches d.ics and the balloon appears again.
			Assert.Equal(new[] { "a.ics", "missing.ics", "d.ics" }, asked);
			Assert.Equal("iPodが接続されていませんでした", tray.BalloonTipText);

			Add("ical_list", "calendar.ics");
			// A relative path at the end must still let the sync finish, since Sync waits for the
			// button.
			Sync("sync_ical", "sync_ical");
		}

		[Fact]
		public void SyncFeedImagesSavesTheImagesOfRssAndAtomFeedsUntilAFeedFails()
		{
			var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "/ipoton_img";
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			files["rss.xml"] = "<rss><channel><title>t</title>"
				+ "<item><description><![CDATA[<p><img src=\"" + url + "a.png\" alt=\"a\"> <img src=\"" + url + "page.html\"></p>]]></description></item>"
				+ "<item><description><![CDATA[<img src=\"" + url + "gone.jpg\"><img src=\"" + url + "skipped.gif\">]]></description></item>"
				+ "<item><description><![CDATA[<img src=\"" + url + "c.gif\">]]></description></item></channel></rss>";
			files["atom.xml"] = "<feed xmlns=\"http://www.w3.org/2005/Atom\"><entry><content type=\"html\">&lt;img src=\"" + url + "b.jpg\"&gt;</content></entry></feed>";
			files["a.png"] = "png";
			files["c.gif"] = "gif";
			files["b.jpg"] = "jpg";
			files["page.html"] = "html";
			foreach (var feed in new[] { "rss.xml", "atom.xml", "missing.xml", "after.xml" }) Add("feed_list", url + feed);

			// Non-image links such as page.html are not fetched. After gone.jpg fails, skipped.gif
			// in the same item is not asked for, yet the next item's c.gif is. The 404 for
			// missing.xml ends the run before after.xml.
			var untilMissing = new[] { "rss.xml", "a.png", "gone.jpg", "c.gif", "atom.xml", "b.jpg", "missing.xml" };
			Sync("sync_feed", "sync_feed");
			Assert.Equal(untilMissing, asked);
			Assert.Equal(new[] { "png", "gif", "jpg" }, new[] { "a.png", "c.gif", "b.jpg" }.Select(name => File.ReadAllText(Path.Combine(dir, name))));
			// Adding and the list are enabled again after the sync.
			Assert.True(Get<Button>("feed_add").Enabled && Get<CheckedListBox>("feed_list").Enabled);

			// The malformed "<rss>" also stops the run at missing.xml.
			files["missing.xml"] = "<rss>";
			Sync("sync_feed", "sync_feed");
			Assert.Equal(untilMissing, asked);

			files["after.xml"] = "<rss></rss>";
			// Index 3 is missing.xml (index 0 is the seeded entry), so the run goes on to
			// after.xml.
			Get<CheckedListBox>("feed_list").SetItemChecked(3, false);
			Add("feed_list", "feed.xml");
			Sync("sync_feed", "sync_feed");
			Assert.Equal(untilMissing.Take(6).Append("after.xml"), asked);
		}

		[Fact]
		public void SyncAllFromTheButtonAndTheTrayMenuRunsBoth()
		{
			files["a.ics"] = "calendar";
			files["rss.xml"] = "<rss><channel></channel></rss>";
			Add("ical_list", url + "a.ics");
			Add("feed_list", url + "rss.xml");
			foreach (var press in new[] { "button_sync", "syncToolStripMenuItem" })
			{
				Sync(press, "sync_ical", "sync_feed");
				// The names are sorted because the test does not fix the order of the two runs.
				Assert.Equal(new[] { "a.ics", "rss.xml" }, asked.OrderBy(name => name));
			}
		}
	}
}
