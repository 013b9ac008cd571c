/*
 * Keeps two lists of sources, calendar files and image feeds, in a SQLite database, and copies
 * their contents out on demand and on an hourly timer. config_init creates or opens the database,
 * fills the two checked lists from it and starts the timer. List events then insert, update or
 * delete rows, matching the lists and tables by path text. sync_icals downloads each readable
 * calendar into a temp folder and replaces the Calendars folder under each root returned by
 * PodSearch.exists_iPod, while sync_imagefeeds pulls image links out of feed entries and saves the
 * images under My Pictures. Both sync methods run on background threads that touch the controls
 * directly and share the dl_stop flag, and closing the window only hides it unless the tray exit
 * item has set is_exit first.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using iTunesLib;

namespace ThrowInPod
{
	public class ConfigForm : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.NotifyIcon app_tray;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.Button button_sync;
		private System.Windows.Forms.Button button_ok;
		private System.Windows.Forms.Label label_ical;
		private System.Windows.Forms.Label label_feed;
		private System.Windows.Forms.ToolStripMenuItem configToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem syncToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.CheckedListBox ical_list;
		private System.Windows.Forms.CheckedListBox feed_list;
		private System.Windows.Forms.Button ical_add;
		private System.Windows.Forms.Button feed_add;
		private System.Windows.Forms.Button sync_ical;
		private System.Windows.Forms.Button sync_feed;
		private System.Timers.Timer fetch_timer;
		/// <summary>
		/// Single connection opened in config_init and shared by the list handlers, both sync
		/// threads and every AddPathForm; only the tray exit item closes it.
		/// </summary>
		private SQLiteConnection cnn;
		/// <summary>
		/// Set only by the tray exit item; ConfigForm_FormClosing reads it to choose between hiding
		/// and really closing.
		/// </summary>
		private bool is_exit;
		/// <summary>
		/// Both sync methods reset this same field to false when they start and set it on a
		/// download failure, then read it to decide whether to notify.
		/// </summary>
		private bool dl_stop;

		private void sync_icals()
		{
			// The calendar controls are disabled for the length of the run so the list cannot be
			// edited or a second calendar sync started; the end of the body enables them again.
			Thread thread = new Thread(() => {
				ical_add.Enabled = false;
				ical_list.Enabled = false;
				sync_ical.Enabled = false;
				dl_stop = false;

				bool exists_ipod = false;

				PodSearch search = new PodSearch();
				// Root directories are looked up before any download, so a device attached during
				// the downloads is not seen in this run.
				var exists = search.exists_iPod();
			
				// The temp Calendars folder is created if missing and then emptied, so the copy
				// step below sees only files written by this run.
				var dir = Path.GetTempPath() + @"\Calendars";
				dir = Directory.CreateDirectory(dir).FullName;
				foreach (var file in Directory.GetFiles(dir))
				{
					File.Delete(file);
				}
	
				// Stays true only when no row is readable, which selects the notification branch
				// further down.
				bool no_object = true;

				var client = new WebClient();
				using (var cmd = cnn.CreateCommand())
				{
					cmd.CommandText = "SELECT id, path FROM ical_path WHERE readable = 1";
					cmd.Prepare();
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							no_object = false;

							// The file name comes from the row id, e.g. id 3 gives
							// i_potton_icalid_3.ics, so each source maps to one file.
							var path = dir + @"\i_potton_icalid_" + reader[0].ToString() + ".ics";
							var url = reader[1].ToString();

							// Local paths are copied with overwrite instead of downloaded, and
							// never set dl_stop.
							if (File.Exists(url)) // if the url of path points at a local file
							{
								File.Copy(url, path, true);
								continue;
							}
							try
							{
								client.DownloadFile(new Uri(url), path);
							}
							catch (Exception e) when (e is WebException || e is UriFormatException)
							{
								// The first bad URL or failed download stops reading further rows;
								// files already fetched are still copied to the device below, but
								// no balloon is shown.
								dl_stop = true;
								break;
							}
						}
					}
				}

				var newFiles = Directory.GetFiles(dir);

				exists.ForEach(root_dir =>
				{
					// With no fetched files every root is left untouched and exists_ipod stays
					// false.
					if (newFiles.Length > 0)
					{
						exists_ipod = true;

						// Each root's Calendars folder is emptied before the copy, so calendars
						// removed from the table also disappear there, and File.Copy without
						// overwrite cannot collide.
						root_dir += @"\Calendars\";
						var oldFiles = Directory.GetFiles(root_dir);
						foreach (var oldFile in oldFiles)
						{
							File.Delete(oldFile);
						}
						foreach (var newFile in newFiles)
						{
							File.Copy(newFile, root_dir + Path.GetFileName(newFile));
						}
					}
				});

				// With readable rows and no failure, the balloon reports success when files
				// reached at least one root, and otherwise reports that no device was connected.
				if (!dl_stop)
				{
					if (!no_object)
					{
						app_tray.BalloonTipTitle = "ぴこーん！";
						app_tray.BalloonTipText = exists_ipod ? "スケジュールが同期しました！" : "iPodが接続されていませんでした";
						app_tray.ShowBalloonTip(200);
					}
					else if (exists_ipod)
					{
						app_tray.BalloonTipTitle = "ぴこーん！";
						app_tray.BalloonTipText = "iPodは接続されています";
						app_tray.ShowBalloonTip(200);
					}
				}

				ical_add.Enabled = true;
				ical_list.Enabled = true;
				sync_ical.Enabled = true;
			});
			thread.IsBackground = true;
			thread.Start();
		}

		private void sync_imagefeeds()
		{
			Thread thread = new Thread(() => {
				feed_list.Enabled = false;
				feed_add.Enabled = false;
				sync_feed.Enabled = false;
				dl_stop = false;

				// Images are saved under the user's Pictures folder in ipoton_img, created on
				// first use.
				var saveDir =
					System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + @"\ipoton_img\";
				if (!Directory.Exists(saveDir))
				{
					Directory.CreateDirectory(saveDir);
				}

				using (var cmd = cnn.CreateCommand())
				{
					cmd.CommandText = "SELECT path FROM img_path WHERE readable = 1";
					cmd.Prepare();
					using (var reader = cmd.ExecuteReader())
					{
						var client = new WebClient();
						var xml = new XmlDocument();
						// With no resolver, Load does not fetch external DTDs or entities that the
						// feed refers to.
						xml.XmlResolver = null;
						// Captures the double-quoted src of an img tag whose first attribute is
						// src; the lazy quantifiers give one match per tag, e.g. <img
						// src="a/b.png" alt=""> yields a/b.png.
						var reg = new Regex(@"<img src=""(?<img_url>.*?)"".*?>");
						string url;
						while (reader.Read())
						{
							url = reader[0].ToString();

							try
							{
								// Load with a URL string fetches the feed and parses it in one
								// step, replacing the previous feed's document.
								xml.Load(url);
							}
							catch (Exception e) when (e is WebException || e is XmlException || e is IOException)
							{
								// One unreadable feed re-enables the controls and ends the whole
								// thread, so later feeds, the device update and the balloon are
								// all skipped.
								feed_list.Enabled = true;
								feed_add.Enabled = true;
								sync_feed.Enabled = true;
								return;
							}

							var xml_list = xml.GetElementsByTagName("description");
							// RSS entries carry HTML in description, so Atom content elements are
							// read only when no description exists.
							if (xml_list.Count == 0) // likes atom but not rss 
							{
								xml_list = xml.GetElementsByTagName("content");
							}

							foreach (XmlNode node in xml_list)
							{
								// InnerText turns the escaped HTML in the entry back into markup,
								// so the regex sees real tags.
								var m = reg.Match(node.InnerText);
								while (m.Success)
								{
									string img_url = m.Groups["img_url"].Value;
									// Only URLs ending in lowercase jpg, jpeg, png or gif are
									// downloaded; a.JPG or a.png?x=1 is skipped.
									Regex ext_reg = new Regex(@"\.(jpg|jpeg|png|gif)$");
									Match ext_m = ext_reg.Match(img_url);
									if (ext_m.Success)
									{
										char[] separator = {'/', ':', '\\'};
										string[] arr = img_url.Split(separator);
										string fileName = arr[arr.Length - 1];
										try
										{
											client.DownloadFile(img_url, saveDir + fileName);
										}
										catch (WebException)
										{
											// A failed image leaves only this entry's match loop;
											// later entries and feeds are still processed, but
											// dl_stop skips the device update and balloon at the
											// end.
											dl_stop = true;
											break;
										}
									}
									m = m.NextMatch();
								}
							}
						}

						if (!dl_stop)
						{
							var search = new PodSearch();
							// Unlike the calendar path, the images are not copied to the roots; a
							// found root only triggers the iTunes update and the balloon.
							var exists = search.exists_iPod();
							bool exists_ipod = exists.Count > 0;

							if (exists_ipod)
							{
								try
								{
									// Any COM error from iTunes is swallowed, so the success
									// balloon is still shown.
									var itunes = new iTunesAppClass();
									itunes.UpdateIPod();
								}
								catch (Exception) { }

								app_tray.BalloonTipTitle = "ぴこーん！";
								app_tray.BalloonTipText = "写真を取り込みました！";
								app_tray.ShowBalloonTip(200);
							}
						}
					}
				}

				feed_list.Enabled = true;
				feed_add.Enabled = true;
				sync_feed.Enabled = true;
			});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigForm));
			this.app_tray = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.configToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.syncToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.button_sync = new System.Windows.Forms.Button();
			this.button_ok = new System.Windows.Forms.Button();
			this.label_ical = new System.Windows.Forms.Label();
			this.label_feed = new System.Windows.Forms.Label();
			this.ical_list = new System.Windows.Forms.CheckedListBox();
			this.feed_list = new System.Windows.Forms.CheckedListBox();
			this.ical_add = new System.Windows.Forms.Button();
			this.feed_add = new System.Windows.Forms.Button();
			this.sync_ical = new System.Windows.Forms.Button();
			this.sync_feed = new System.Windows.Forms.Button();
			this.contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// app_tray
			// 
			this.app_tray.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			this.app_tray.ContextMenuStrip = this.contextMenuStrip;
			this.app_tray.Icon = ((System.Drawing.Icon)(resources.GetObject("app_tray.Icon")));
			this.app_tray.Text = "iPotOn";
			this.app_tray.Visible = true;
			this.app_tray.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.configToolStripMenuItem,
			this.syncToolStripMenuItem,
			this.exitToolStripMenuItem});
			this.contextMenuStrip.Name = "contextMenuStrip";
			this.contextMenuStrip.Size = new System.Drawing.Size(101, 70);
			// 
			// configToolStripMenuItem
			// 
			this.configToolStripMenuItem.Name = "configToolStripMenuItem";
			this.configToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
			this.configToolStripMenuItem.Text = "設定";
			this.configToolStripMenuItem.Click += new System.EventHandler(this.configToolStripMenuItem_Click);
			// 
			// syncToolStripMenuItem
			// 
			this.syncToolStripMenuItem.Name = "syncToolStripMenuItem";
			this.syncToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
			this.syncToolStripMenuItem.Text = "同期";
			this.syncToolStripMenuItem.Click += new System.EventHandler(this.syncToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
			this.exitToolStripMenuItem.Text = "終了";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// button_sync
			// 
			this.button_sync.Location = new System.Drawing.Point(280, 312);
			this.button_sync.Name = "button_sync";
			this.button_sync.Size = new System.Drawing.Size(111, 23);
			this.button_sync.TabIndex = 3;
			this.button_sync.Text = "iCal・RSSを同期";
			this.button_sync.UseVisualStyleBackColor = true;
			this.button_sync.Click += new System.EventHandler(this.button_sync_Click);
			// 
			// button_ok
			// 
			this.button_ok.Location = new System.Drawing.Point(397, 312);
			this.button_ok.Name = "button_ok";
			this.button_ok.Size = new System.Drawing.Size(75, 23);
			this.button_ok.TabIndex = 4;
			this.button_ok.Text = "閉じる";
			this.button_ok.UseVisualStyleBackColor = true;
			this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
			// 
			// label_ical
			// 
			this.label_ical.AutoSize = true;
			this.label_ical.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.label_ical.Location = new System.Drawing.Point(8, 14);
			this.label_ical.Name = "label_ical";
			this.label_ical.Size = new System.Drawing.Size(75, 16);
			this.label_ical.TabIndex = 5;
			this.label_ical.Text = "iCal URL";
			// 
			// label_feed
			// 
			this.label_feed.AutoSize = true;
			this.label_feed.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.label_feed.Location = new System.Drawing.Point(8, 145);
			this.label_feed.Name = "label_feed";
			this.label_feed.Size = new System.Drawing.Size(84, 16);
			this.label_feed.TabIndex = 7;
			this.label_feed.Text = "RSS Feed";
			// 
			// ical_list
			// 
			this.ical_list.AllowDrop = true;
			this.ical_list.CheckOnClick = true;
			this.ical_list.FormattingEnabled = true;
			this.ical_list.Location = new System.Drawing.Point(11, 38);
			this.ical_list.Name = "ical_list";
			this.ical_list.Size = new System.Drawing.Size(460, 88);
			this.ical_list.TabIndex = 13;
			this.ical_list.ThreeDCheckBoxes = true;
			this.ical_list.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.ical_list_ItemCheck);
			this.ical_list.DragDrop += new System.Windows.Forms.DragEventHandler(this.ical_list_DragDrop);
			this.ical_list.DoubleClick += new System.EventHandler(this.ical_list_DoubleClick);
			this.ical_list.DragEnter += new System.Windows.Forms.DragEventHandler(this.ical_list_DragEnter);
			this.ical_list.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ical_list_KeyDown);
			// 
			// feed_list
			// 
			this.feed_list.AllowDrop = true;
			this.feed_list.FormattingEnabled = true;
			this.feed_list.Location = new System.Drawing.Point(11, 169);
			this.feed_list.Name = "feed_list";
			this.feed_list.Size = new System.Drawing.Size(460, 88);
			this.feed_list.TabIndex = 14;
			this.feed_list.ThreeDCheckBoxes = true;
			this.feed_list.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.feed_list_ItemCheck);
			this.feed_list.DragDrop += new System.Windows.Forms.DragEventHandler(this.feed_list_DragDrop);
			this.feed_list.DoubleClick += new System.EventHandler(this.feed_list_DoubleClick);
			this.feed_list.DragEnter += new System.Windows.Forms.DragEventHandler(this.feed_list_DragEnter);
			this.feed_list.KeyDown += new System.Windows.Forms.KeyEventHandler(this.feed_list_KeyDown);
			// 
			// ical_add
			// 
			this.ical_add.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.ical_add.Location = new System.Drawing.Point(397, 130);
			this.ical_add.Margin = new System.Windows.Forms.Padding(1);
			this.ical_add.Name = "ical_add";
			this.ical_add.Size = new System.Drawing.Size(74, 18);
			this.ical_add.TabIndex = 15;
			this.ical_add.Text = "iCalを追加";
			this.ical_add.UseVisualStyleBackColor = true;
			this.ical_add.Click += new System.EventHandler(this.ical_add_Click);
			// 
			// feed_add
			// 
			this.feed_add.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.feed_add.Location = new System.Drawing.Point(397, 261);
			this.feed_add.Margin = new System.Windows.Forms.Padding(1);
			this.feed_add.Name = "feed_add";
			this.feed_add.Size = new System.Drawing.Size(74, 18);
			this.feed_add.TabIndex = 17;
			this.feed_add.Text = "RSSを追加";
			this.feed_add.UseVisualStyleBackColor = true;
			this.feed_add.Click += new System.EventHandler(this.feed_add_Click);
			// 
			// sync_ical
			// 
			this.sync_ical.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.sync_ical.Location = new System.Drawing.Point(303, 130);
			this.sync_ical.Margin = new System.Windows.Forms.Padding(1);
			this.sync_ical.Name = "sync_ical";
			this.sync_ical.Size = new System.Drawing.Size(88, 18);
			this.sync_ical.TabIndex = 18;
			this.sync_ical.Text = "iCalを同期";
			this.sync_ical.UseVisualStyleBackColor = true;
			this.sync_ical.Click += new System.EventHandler(this.sync_ical_Click);
			// 
			// sync_feed
			// 
			this.sync_feed.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.sync_feed.Location = new System.Drawing.Point(303, 261);
			this.sync_feed.Margin = new System.Windows.Forms.Padding(1);
			this.sync_feed.Name = "sync_feed";
			this.sync_feed.Size = new System.Drawing.Size(88, 18);
			this.sync_feed.TabIndex = 19;
			this.sync_feed.Text = "RSSを同期";
			this.sync_feed.UseVisualStyleBackColor = true;
			this.sync_feed.Click += new System.EventHandler(this.sync_feed_Click);
			// 
			// ConfigForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(494, 363);
			this.Controls.Add(this.feed_add);
			this.Controls.Add(this.sync_feed);
			this.Controls.Add(this.sync_ical);
			this.Controls.Add(this.feed_list);
			this.Controls.Add(this.ical_add);
			this.Controls.Add(this.ical_list);
			this.Controls.Add(this.button_ok);
			this.Controls.Add(this.label_feed);
			this.Controls.Add(this.button_sync);
			this.Controls.Add(this.label_ical);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ConfigForm";
			this.Text = "設定";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfigForm_FormClosing);
			this.contextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public ConfigForm()
		{
			InitializeComponent();
			FormBorderStyle = FormBorderStyle.FixedSingle; // 最大化ボタンを消す
			is_exit = false;
			dl_stop = false;

			CheckForIllegalCrossThreadCalls = false; // スレッドからGUItoさわれるように

			// config_init fills ical_list and feed_list, so it has to run after
			// InitializeComponent has created them.
			config_init();
		}

		private void config_init()
		{
			// init database
			string dbname = Path.GetDirectoryName(Application.ExecutablePath) + @"\ipoton.db";
			SQLiteCommand cmd;
			// A missing database file counts as a first run: it creates both tables, one disabled
			// sample row in each, and a shortcut to the executable in the Startup folder.
			if (!File.Exists(dbname))
			{
				SQLiteConnection.CreateFile(dbname);

				cnn = new SQLiteConnection("Data Source=" + dbname + ";Version=3;Compress=False");
				cnn.Open();
				cmd = cnn.CreateCommand();

				// Rows added from the list handlers pass readable explicitly; the default of 1
				// applies only to inserts that omit it.
				cmd.CommandText = @"CREATE TABLE ical_path ( id INTEGER NOT NULL PRIMARY KEY, readable Boolean DEFAULT 1, path VARCHAR(512) NOT NULL )";
				cmd.ExecuteNonQuery();
				cmd.CommandText = @"CREATE TABLE img_path ( id INTEGER NOT NULL PRIMARY KEY, readable Boolean DEFAULT 1, path VARCHAR(512) NOT NULL )";
				cmd.ExecuteNonQuery();

				// set resource
				cmd.CommandText = @"INSERT INTO ical_path (readable, path) VALUES (0, 'http://www.google.com/calendar/ical/japanese__ja%40holiday.calendar.google.com/public/basic.ics')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = @"INSERT INTO img_path (readable, path) VALUES (0, 'http://feeds.feedburner.com/ffffound/everyone?format=xml')";
				cmd.ExecuteNonQuery();

				// auto run after signning in
				var shell = new IWshRuntimeLibrary.WshShell();
				string lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "iPotOn.lnk");
				var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkPath); 
				shortcut.TargetPath = Application.ExecutablePath;
				shortcut.Description = "iPotOnの実行ファイルのパスです";
				shortcut.Save();
			}
			else
			{
				cnn = new SQLiteConnection("Data Source=" + dbname + ";Version=3;Compress=False");
				cnn.Open();
				cmd =cnn.CreateCommand();
			}

			// SELECT * relies on the column order id, readable, path, so index 2 is the path shown
			// and index 1 is the initial check state.
			cmd.CommandText = @"SELECT * FROM ical_path";
			cmd.Prepare();
			using (var cal_reader = cmd.ExecuteReader())
			{
				while (cal_reader.Read())
				{
					ical_list.Items.Add(cal_reader[2], bool.Parse(cal_reader[1].ToString()));
				}
			}

			cmd.CommandText = @"SELECT * FROM img_path";
			cmd.Prepare();
			using (var feed_reader = cmd.ExecuteReader())
			{
				while (feed_reader.Read())
				{
					feed_list.Items.Add(feed_reader[2], bool.Parse(feed_reader[1].ToString()));
				}
			}


			// System.Timers.Timer raises Elapsed on a pool thread every hour with AutoReset, so
			// the first automatic sync comes one hour after start, not at launch.
			fetch_timer = new System.Timers.Timer();
			fetch_timer.Elapsed += new System.Timers.ElapsedEventHandler(AllSync);

			fetch_timer.Interval = 1000 * 3600; // 一時間
			fetch_timer.AutoReset = true;
			fetch_timer.Enabled = true;
		}

		/// <summary>
		/// Starts both syncs at once, each on its own thread; the event arguments are never read,
		/// which is why the buttons can pass null.
		/// </summary>
		private void AllSync(object sender, System.Timers.ElapsedEventArgs e)
		{
			sync_icals();
			sync_imagefeeds();
		}

		private void button_sync_Click(object sender, EventArgs e)
		{
			AllSync(new object(), null);
		}

		private void button_ok_Click(object sender, EventArgs e)
		{
			Hide();
		}

		private void ical_add_Click(object sender, EventArgs e)
		{
			// AddPathForm receives the list and the shared connection so it can change both; the
			// last argument is false here and true in the double-click handlers.
			new AddPathForm(ical_list, cnn, false).Show();
		}

		private void feed_add_Click(object sender, EventArgs e)
		{
			new AddPathForm(feed_list, cnn, false).Show();
		}

		/// <summary>
		/// Takes only the first path of a file drop, otherwise the dropped text, and inserts it as
		/// a readable row only when COUNT finds no row with the same path; one parameter object
		/// serves both commands.
		/// </summary>
		private void feed_list_SelectedIndexChanged(object sender, DragEventArgs e)
		{
			string url = "";
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
			{
				string[] df = (string[])e.Data.GetData(DataFormats.FileDrop);
				url = df[0];
			}
			else
			{
				url = (string)e.Data.GetData(DataFormats.Text, false);
			}

			var dup_path = new SQLiteParameter();
			dup_path.ParameterName = "@1";
			dup_path.Value = url;
			var cnt_cmd = cnn.CreateCommand();
			cnt_cmd.CommandText = @"SELECT COUNT(*) FROM img_path WHERE path = @1";
			cnt_cmd.Parameters.Add(dup_path);
			cnt_cmd.Prepare();
			using (var cnt_reader = cnt_cmd.ExecuteReader())
			{
				cnt_reader.Read();
				if (int.Parse(cnt_reader[0].ToString()) == 0)
				{
					var ins_cmd = cnn.CreateCommand();
					ins_cmd.CommandText = @"INSERT INTO img_path (readable, path) VALUES (1, @1)";
					ins_cmd.Parameters.Add(dup_path);
					ins_cmd.ExecuteNonQuery();
					feed_list.Items.Add(url, true);
				}
			}
		}

		/// <summary>
		/// Same flow as the feed variant, applied to ical_path and ical_list.
		/// </summary>
		private void ical_list_SelectedIndexChanged(object sender, DragEventArgs e)
		{
			string url = "";
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
			{
				string[] df = (string[])e.Data.GetData(DataFormats.FileDrop);
				url = df[0];
			}
			else
			{
				url = (string)e.Data.GetData(DataFormats.Text, false);
			}

			var dup_path = new SQLiteParameter();
			dup_path.ParameterName = "@1";
			dup_path.Value = url;
			var cnt_cmd = cnn.CreateCommand();
			cnt_cmd.CommandText = @"SELECT COUNT(*) FROM ical_path WHERE path = @1";
			cnt_cmd.Parameters.Add(dup_path);
			cnt_cmd.Prepare();
			using (var cnt_reader = cnt_cmd.ExecuteReader())
			{
				cnt_reader.Read();
				if (int.Parse(cnt_reader[0].ToString()) == 0)
				{
					var ins_cmd = cnn.CreateCommand();
					ins_cmd.CommandText = @"INSERT INTO ical_path (readable, path) VALUES (1, @1)";
					ins_cmd.Parameters.Add(dup_path);
					ins_cmd.ExecuteNonQuery();
					ical_list.Items.Add(url, true);
				}
			}
		}

		// 通知エリアから開く
		private void configToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Show();
		}

		// 終了ボタンが押された時
		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// is_exit must be set before Close so ConfigForm_FormClosing lets the close through
			// instead of hiding the form.
			is_exit = true;
			cnn.Close();
			fetch_timer.Stop();
			Close();
			Application.Exit();
		}

		// 通知エリアをダブルクリックした時
		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			Show();
		}

		// リストビューのキーが押された時
		private void ical_list_KeyDown(object sender, KeyEventArgs e)
		{
			// Delete removes every row whose path equals the selected text, then the matching list
			// item.
			if (e.KeyCode.Equals(Keys.Delete))
			{
				var item = ical_list.SelectedItem as string;

				var path = new SQLiteParameter();
				path.ParameterName = "@1";
				path.Value = item;
				var del_cmd = cnn.CreateCommand();
				del_cmd.CommandText = @"DELETE FROM ical_path WHERE path = @1";
				del_cmd.Parameters.Add(path);
				del_cmd.ExecuteNonQuery();

				ical_list.Items.Remove(item);
			}
		}
		private void feed_list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode.Equals(Keys.Delete))
			{
				var item = (string)feed_list.SelectedItem;

				var path = new SQLiteParameter();
				path.ParameterName = "@1";
				path.Value = item;
				var del_cmd = cnn.CreateCommand();
				del_cmd.CommandText = @"DELETE FROM img_path WHERE path = @1";
				del_cmd.Parameters.Add(path);
				del_cmd.ExecuteNonQuery();

				feed_list.Items.Remove(item);
			}
		}

		// Drag under Mouse cursor when Drag start.
		private void ical_list_DragEnter(object sender, DragEventArgs e)
		{
			// Accepting every effect lets the drop reach the DragDrop handler whatever data is
			// dragged.
			e.Effect = DragDropEffects.All;
		}

		private void feed_list_DragEnter(object sender, DragEventArgs e)
		{
			e.Effect = DragDropEffects.All;
		}

		private void syncToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AllSync(new object(), null);
		}

		/// <summary>
		/// ItemCheck fires before the box changes state, so the new value comes from e.NewValue;
		/// every row with this path is updated.
		/// </summary>
		private void ical_list_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			string url = (string)ical_list.Items[e.Index];
			if (url != null)
			{
				var readable = new SQLiteParameter();
				readable.ParameterName = "@1";
				readable.Value = e.NewValue == CheckState.Checked ? 1 : 0;
				var path = new SQLiteParameter();
				path.ParameterName = "@2";
				path.Value = url;
				var upd_cmd = cnn.CreateCommand();
				upd_cmd.CommandText = @"UPDATE ical_path SET readable = @1 WHERE path = @2";
				upd_cmd.Parameters.Add(readable);
				upd_cmd.Parameters.Add(path);
				upd_cmd.ExecuteNonQuery();
			}
		}

		private void ConfigForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Any close other than the tray exit is cancelled and turned into Hide, so the tray
			// icon and timer keep running.
			if (!is_exit)
			{
				e.Cancel = true;
				Hide();
			}
		}

		private void ical_list_DoubleClick(object sender, EventArgs e)
		{
			new AddPathForm(ical_list, cnn, true).Show();
		}

		private void feed_list_DoubleClick(object sender, EventArgs e)
		{
			new AddPathForm(feed_list, cnn, true).Show();
		}

		private void sync_ical_Click(object sender, EventArgs e)
		{
			sync_icals();
		}

		private void sync_feed_Click(object sender, EventArgs e)
		{
			sync_imagefeeds();
		}

		private void feed_list_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			string url = (string)feed_list.Items[e.Index];
			if (url != null)
			{
				var readable = new SQLiteParameter();
				readable.ParameterName = "@1";
				readable.Value = e.NewValue == CheckState.Checked ? 1 : 0;
				var path = new SQLiteParameter();
				path.ParameterName = "@2";
				path.Value = url;
				var upd_cmd = cnn.CreateCommand();
				upd_cmd.CommandText = @"UPDATE img_path SET readable = @1 WHERE path = @2";
				upd_cmd.Parameters.Add(readable);
				upd_cmd.Parameters.Add(path);
				upd_cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Adds the dropped path, or the first file of a file drop, as a checked item and a
		/// readable row.
		/// </summary>
		private void ical_list_DragDrop(object sender, DragEventArgs e)
		{
			string url = "";
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
			{
				string[] df = (string[])e.Data.GetData(DataFormats.FileDrop);
				url = df[0];
			}
			else
			{
				url = (string)e.Data.GetData(DataFormats.Text, false);
			}

			ical_list.Items.Add(url, true);
			var dup_path = new SQLiteParameter();
			dup_path.ParameterName = "@1";
			dup_path.Value = url;
			var ins_cmd = cnn.CreateCommand();
			ins_cmd.CommandText = @"INSERT INTO ical_path (readable, path) VALUES (1, @1)";
			ins_cmd.Parameters.Add(dup_path);
			ins_cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Same as the calendar drop handler, but writing to img_path and feed_list.
		/// </summary>
		private void feed_list_DragDrop(object sender, DragEventArgs e)
		{
			string url = "";
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
			{
				string[] df = (string[])e.Data.GetData(DataFormats.FileDrop);
				url = df[0];
			}
			else
			{
				url = (string)e.Data.GetData(DataFormats.Text, false);
			}
			
			feed_list.Items.Add(url, true);
			var dup_path = new SQLiteParameter();
			dup_path.ParameterName = "@1";
			dup_path.Value = url;
			var ins_cmd = cnn.CreateCommand();
			ins_cmd.CommandText = @"INSERT INTO img_path (readable, path) VALUES (1, @1)";
			ins_cmd.Parameters.Add(dup_path);
			ins_cmd.ExecuteNonQuery();
		}
	}
}
