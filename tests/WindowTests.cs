/*
 * Checks that OK and closing only hide the window, and that the tray menu or an icon double-click
 * shows it again. Exit disposes the form, closes the connection and stops the timer.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using Xunit;

namespace ThrowInPod.Tests
{
	public class WindowTests : AppTest
	{
		[Fact]
		public void ClosingHidesTheWindow_TrayShowsIt_ExitEndsTheProgram()
		{
			Click("button_ok");
			Assert.False(form.Visible);
			Click("configToolStripMenuItem");
			Assert.True(form.Visible);
			form.Close();
			Assert.False(form.Visible || form.IsDisposed);
			Raise(Get<NotifyIcon>("app_tray"), "OnDoubleClick", EventArgs.Empty);
			Assert.True(form.Visible);

			Click("exitToolStripMenuItem");
			Assert.True(form.IsDisposed);
			Assert.Equal(ConnectionState.Closed, Get<SQLiteConnection>("cnn").State);
			Assert.False(Get<System.Timers.Timer>("fetch_timer").Enabled);
		}
	}
}
