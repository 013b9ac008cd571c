/*
 * Checks that a check mark in the calendar or feed list writes its row's readable flag. It also
 * checks that adding a path leaves the selected row's flag alone, and that editing a path through
 * a double-click rewrites it in place.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ThrowInPod.Tests
{
	// Every check mark agrees with its row's readable.
	public class CheckTests : AppTest
	{
		[Fact]
		public void TurningAPathOffAndOnSetsItsRow()
		{
			// Item 0 is the one entry present at start, and row id 1 is taken to back it.
			foreach (var (list, table) in new[] { ("ical_list", "ical_path"), ("feed_list", "img_path") })
			{
				var box = Get<CheckedListBox>(list);
				box.SelectedIndex = 0;
				box.SetItemChecked(0, true);
				Assert.Equal(true, Scalar("SELECT readable FROM " + table + " WHERE id = 1"));
				box.SetItemChecked(0, false);
				Assert.Equal(false, Scalar("SELECT readable FROM " + table + " WHERE id = 1"));
			}
		}

		[Fact]
		public void AddingAPathLeavesTheSelectedItemsRowAsItsCheckMark()
		{
			var icals = Get<CheckedListBox>("ical_list");
			var feeds = Get<CheckedListBox>("feed_list");
			icals.SelectedIndex = 0;
			Click("ical_add");
			Submit("c.ics");
			feeds.SelectedIndex = 0;
			Drop(feeds, DataFormats.Text, "feed.xml");

			// The seeded row was selected when the new paths went in, yet its flag stays false.
			Assert.Equal(false, Scalar("SELECT readable FROM ical_path WHERE id = 1"));
			Assert.Equal(false, Scalar("SELECT readable FROM img_path WHERE id = 1"));
			Assert.Equal(new object[] { "c.ics" }, icals.CheckedItems.Cast<object>());
		}

		[Fact]
		public void EditingAPathUpdatesItsRowInPlaceAndKeepsItsCheckMark()
		{
			var icals = Get<CheckedListBox>("ical_list");
			var seeded = (string)icals.Items[0];
			Drop(icals, DataFormats.Text, "old.ics");
			// Each tuple is the index to edit, the text the dialog should open with, and the new
			// path. Index 1 is the dropped, checked path and index 0 the seeded, unchecked one.
			foreach (var (i, from, to) in new[] { (1, "old.ics", "new.ics"), (0, seeded, "off.ics") })
			{
				icals.SelectedIndex = i;
				Raise(icals, "OnDoubleClick", EventArgs.Empty);
				Assert.Equal(from, Field<TextBox>(Dialog(), "add_path").Text);
				Submit(to);
				Assert.Equal(to, icals.Items[i]);
			}
			Assert.Equal(new object[] { "new.ics" }, icals.CheckedItems.Cast<object>());
			// Two rows, the seeded one and the dropped one, so neither edit inserted a row.
			Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ical_path"));
			Assert.Equal(true, Scalar("SELECT readable FROM ical_path WHERE path = 'new.ics'"));
			Assert.Equal(false, Scalar("SELECT readable FROM ical_path WHERE path = 'off.ics'"));
		}
	}
}
