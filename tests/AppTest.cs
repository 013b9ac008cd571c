using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThrowInPod.Tests
{
	// Each test starts ConfigForm as Program does, on a new ipoton.db beside the executable; 終了 ends it.
	public class AppTest : IDisposable
	{
		protected static readonly string Lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "iPotOn.lnk");
		protected ConfigForm form;

		public AppTest()
		{
			// Deleting the database makes every test a first start, with freshly seeded rows.
			File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + "/ipoton.db");
			// Removed so that the first start's shortcut creation can be observed.
			File.Delete(Lnk);
			form = Start();
		}

		protected static ConfigForm Start()
		{
			var f = new ConfigForm();
			f.Show();
			return f;
		}

		public virtual void Dispose()
		{
			// Exiting through the menu lets the program close its connection and stop its timer. A
			// test that already ended the program is skipped.
			if (!form.IsDisposed) Click("exitToolStripMenuItem");
			form.Dispose();
		}

		protected static T Field<T>(object owner, string name)
		{
			// Names must match the form's private fields. An unknown name makes GetField give
			// null, and the call then throws.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		protected T Get<T>(string name)
		{
			return Field<T>(form, name);
		}

		protected static AddPathForm Dialog()
		{
			// Throws unless exactly one dialog is open.
			return Application.OpenForms.OfType<AddPathForm>().Single();
		}

		// Types a path into the open AddPathForm and presses 登録.
		protected static void Submit(string path)
		{
			var dialog = Dialog();
			Field<TextBox>(dialog, "add_path").Text = path;
			Field<Button>(dialog, "add_submit").PerformClick();
		}

		protected void Click(string name)
		{
			var item = Get<object>(name);
			// Anything that is not a ToolStripItem is cast to Button.
			if (item is ToolStripItem) ((ToolStripItem)item).PerformClick(); else ((Button)item).PerformClick();
		}

		// Raises an event the way the control itself does, where no public call exists.
		protected static void Raise(object owner, string on, EventArgs e)
		{
			owner.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { e });
		}

		protected static void Drop(Control control, string format, object data)
		{
			// Calls OnDragDrop directly, so DragEnter and its effect checks are never raised.
			Raise(control, "OnDragDrop", new DragEventArgs(new DataObject(format, data), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
		}

		// One value from the database, through the program's own connection.
		protected object Scalar(string sql)
		{
			var cmd = Get<SQLiteConnection>("cnn").CreateCommand();
			cmd.CommandText = sql;
			return cmd.ExecuteScalar();
		}
	}
}
