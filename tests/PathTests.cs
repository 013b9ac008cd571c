/*
 * Drives the add dialog, the Delete key and drag-and-drop on both lists, and reads back the list
 * items and the stored rows. While the dialog is open the main form is disabled.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ThrowInPod.Tests
{
	// Adding, deleting and dropping paths.
	public class PathTests : AppTest
	{
		[Fact]
		public void AddStoresANewPathCheckedAndOnlyShowsAStoredOne()
		{
			Click("ical_add");
			Assert.False(form.Enabled);
			Submit("a.ics");
			Assert.True(form.Enabled);

			Click("ical_add");
			var text = Field<TextBox>(Dialog(), "add_path");
			text.Text = "a.ics";
			// Enter in the text box submits like the button: the dialog closes and the main form
			// is enabled again.
			Raise(text, "OnKeyUp", new KeyEventArgs(Keys.Enter));

			Assert.True(form.Enabled);
			Assert.Empty(Application.OpenForms.OfType<AddPathForm>());
			// Both adds show in the list, but the count below expects one stored row, so an
			// existing path is not inserted twice.
			Assert.Equal(new object[] { "a.ics", "a.ics" }, Get<CheckedListBox>("ical_list").CheckedItems.Cast<object>());
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ical_path WHERE path = 'a.ics' AND readable = 1"));
		}

		[Fact]
		public void DeleteKeyRemovesTheSelectedPath()
		{
			foreach (var (list, table) in new[] { ("ical_list", "ical_path"), ("feed_list", "img_path") })
			{
				var box = Get<CheckedListBox>(list);
				box.SelectedIndex = 0;
				// Only the seeded entry exists, so deleting it empties both the list and its
				// table.
				Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Delete));
				Assert.Empty(box.Items);
				Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM " + table));
			}
		}

		[Fact]
		public void DroppedUrlsAndFilesAreStoredAndListed_DroppedOnTheDialogTheyFillIt()
		{
			Drop(Get<CheckedListBox>("feed_list"), DataFormats.Text, "http://localhost/feed.xml");
			// File drops carry a string array of paths, while URLs come as text.
			Drop(Get<CheckedListBox>("ical_list"), DataFormats.FileDrop, new[] { "/tmp/cal.ics" });
			Assert.Equal(new object[] { "http://localhost/feed.xml" }, Get<CheckedListBox>("feed_list").CheckedItems.Cast<object>());
			Assert.Equal(new object[] { "/tmp/cal.ics" }, Get<CheckedListBox>("ical_list").CheckedItems.Cast<object>());
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM img_path WHERE path = 'http://localhost/feed.xml' AND readable = 1"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ical_path WHERE path = '/tmp/cal.ics' AND readable = 1"));

			Click("feed_add");
			var text = Field<TextBox>(Dialog(), "add_path");
			// A drop on the dialog's text box fills the box instead of storing a path.
			Drop(text, DataFormats.Text, "http://localhost/other.xml");
			Assert.Equal("http://localhost/other.xml", text.Text);
			Dialog().Close();
		}
	}
}
