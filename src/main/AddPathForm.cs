/*
 * A small dialog lets the user type or drop a path, stores it in the SQLite table that matches the
 * owning checked list, and mirrors the change in that list. The constructor disables the list's
 * parent, and FormClosing enables it again. In edit mode the selected item fills both the text box
 * and listmod_selected_url, and that field later switches submit from insert to update.
 */
using System;
using System.Windows.Forms;
using System.Data.SQLite;

namespace ThrowInPod
{
	public class AddPathForm : Form
	{
		private CheckedListBox listbox;
		private string listmod_selected_url;
		private SQLiteConnection cnn;
		
		private System.ComponentModel.IContainer components;
		private Button add_submit;
		private Label add_label;
		private TextBox add_path;
		
		public AddPathForm(CheckedListBox box, SQLiteConnection c, bool dc)
		{
			listbox = box;
			cnn = c;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			listmod_selected_url = "";
			InitializeComponent();
			
			// In edit mode an item must be selected, because its text is both the starting text
			// and the key that the later UPDATE matches.
			if (dc) {add_path.Text = listmod_selected_url = listbox.SelectedItem.ToString();}
			
			listbox.Parent.Enabled = false;
		}
		
		private void add_submit_Click(object sender, EventArgs e)
		{
			//実行
			string path = add_path.Text;
			
			SQLiteParameter param = new SQLiteParameter();
			param.ParameterName = "@1";
			param.Value = path;
			
			//ListBoxのBoxごとに格納するフィールドの選別
			string name = listbox.Name == "ical_list" ? "ical_path" : "img_path";
			
			//PathがUPDATEかINSERTか検査
			SQLiteCommand checkCmd = cnn.CreateCommand();
			// An empty listmod_selected_url means add mode; otherwise the old path is the WHERE
			// key for an UPDATE.
			if (listmod_selected_url.Equals("")) 
			{
				checkCmd.CommandText = "SELECT COUNT(*) FROM " + name + " WHERE path = @1";
				checkCmd.Parameters.Add(param);
				checkCmd.Prepare();
				using (SQLiteDataReader dr = checkCmd.ExecuteReader()) {
					dr.Read();
					// A count of zero inserts a row with readable set to 1. In both branches the
					// path is appended checked to the list, so an existing path shows again
					// without a second row.
					if (Int32.Parse(dr[0].ToString()) == 0) 
					{
						//DBにPathが保管されていない場合、挿入＆表示
						SQLiteCommand cmd = cnn.CreateCommand();
						cmd.CommandText = "INSERT INTO " + name + " (readable, path) VALUES (1, @1)";
						cmd.Parameters.Add(param);
						cmd.ExecuteNonQuery();
						listbox.Items.Add(path, true);
						
						this.Close();
					}
					else
					{
						//DBにPathが保管されている場合、表示のみ
						listbox.Items.Add(path, true);
						
						this.Close();
					}
				}
			} 
			else
			{
				SQLiteParameter param_mod = new SQLiteParameter();
				param_mod.ParameterName = "@2";
				param_mod.Value = listmod_selected_url;
				
				checkCmd.CommandText = "UPDATE " + name + " SET path = @1 WHERE path = @2";
				checkCmd.Parameters.Add(param);
				checkCmd.Parameters.Add(param_mod);
				checkCmd.ExecuteNonQuery();
				
				// Replacing the item at its own index and then restoring its check state keeps the
				// edited entry's position and checked flag.
				int i = listbox.Items.IndexOf(listmod_selected_url);
				bool check = listbox.GetItemChecked(i);
				listbox.Items.RemoveAt(i);
				listbox.Items.Insert(i, path);
				listbox.SetItemChecked(i, check);
				this.Close();
			}
		}
		
		//ドラッグ・アンド・ドロップ：ドロップエリアにドロップ
		void Add_pathDragDrop(object sender, DragEventArgs e)
		{
			string path = "";
			
			//ドロップされたデータがファイルかどうか検査
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false)) {
				//ドロップされたデータ(ファイル)をstring配列として取得
				string[] files=
					(string[])e.Data.GetData(DataFormats.FileDrop);
				// When several files are dropped, only the first one is used.
				path = files[0];
			} else {
				//ファイルでない場合はテキストを取得
				path=(string)e.Data.GetData(DataFormats.Text, false);
			}
			
			add_path.Text = path;
		}
		
		//ドラッグ・アンド・ドロップ：ドロップエリアにドラッグされた
		void Add_pathDragEnter(object sender, DragEventArgs e)
		{
			//フォーム上にドラッグカーソルが来ただけでこのイベントが発生する
			e.Effect = DragDropEffects.All;
		}
		
		void AddPathFormShown(object sender, EventArgs e)
		{
			add_path.Focus();
		}
		
		void AddPathFormFormClosing(object sender, FormClosingEventArgs e)
		{
			listbox.Parent.Enabled = true;
		}

		void Add_pathKeyUp(object sender, KeyEventArgs e)
		{
			//キーが押し上げられた時に発生するイベント
			if (e.KeyCode.Equals(Keys.Enter)) {
				// Enter submits through the same handler as the button, which ignores its sender
				// and event arguments.
				this.add_submit_Click(new Object(), null);
			}
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddPathForm));
			this.add_submit = new Button();
			this.add_label = new Label();
			this.add_path = new TextBox();
			this.SuspendLayout();
			// 
			// add_submit
			// 
			this.add_submit.Location = new System.Drawing.Point(349, 7);
			this.add_submit.Name = "add_submit";
			this.add_submit.Size = new System.Drawing.Size(49, 23);
			this.add_submit.TabIndex = 0;
			this.add_submit.Text = "登録";
			this.add_submit.UseVisualStyleBackColor = true;
			this.add_submit.Click += new EventHandler(this.add_submit_Click);
			// 
			// add_label
			// 
			this.add_label.AutoSize = true;
			this.add_label.Location = new System.Drawing.Point(3, 12);
			this.add_label.Name = "add_label";
			this.add_label.Size = new System.Drawing.Size(29, 12);
			this.add_label.TabIndex = 2;
			this.add_label.Text = "URL:";
			// 
			// add_path
			// 
			this.add_path.AllowDrop = true;
			this.add_path.Location = new System.Drawing.Point(38, 9);
			this.add_path.MaxLength = 1024;
			this.add_path.Name = "add_path";
			this.add_path.Size = new System.Drawing.Size(305, 19);
			this.add_path.TabIndex = 1;
			this.add_path.DragDrop += new DragEventHandler(this.Add_pathDragDrop);
			this.add_path.KeyUp += new KeyEventHandler(this.Add_pathKeyUp);
			this.add_path.DragEnter += new DragEventHandler(this.Add_pathDragEnter);
			// 
			// AddPathForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(404, 37);
			this.Controls.Add(this.add_label);
			this.Controls.Add(this.add_path);
			this.Controls.Add(this.add_submit);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "AddPathForm";
			this.Text = "Add path";
			this.Shown += new EventHandler(this.AddPathFormShown);
			this.FormClosing += new FormClosingEventHandler(this.AddPathFormFormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
