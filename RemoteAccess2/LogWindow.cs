/*
 * A Windows Forms window that lists web server requests in a five-column details list, one row per
 * request. When it loads, the menu and column captions are replaced with text from
 * httpserv.Languages. The Details menu item shows the selected row's fields in a message box, and
 * Back closes the form. The form adds no rows itself; lbLog is public so its owner can fill it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using Util;


namespace RemoteAccess2
{
	/// <summary>
	/// Shows the request log of the web server.
	/// </summary>
	public class LogWindow : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuDetails;
		private System.Windows.Forms.MenuItem mnuBack;
		private System.Windows.Forms.ColumnHeader colIP;
		/// <summary>
		/// Each row's sub-items must follow the column order: code, method, path, user agent,
		/// remote IP.
		/// </summary>
		public System.Windows.Forms.ListView lbLog;
		private System.Windows.Forms.ColumnHeader colCode;
		private System.Windows.Forms.ColumnHeader colPath;
		private System.Windows.Forms.ColumnHeader colUA;
		private System.Windows.Forms.ColumnHeader colMethod;

		public LogWindow()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void mnuBack_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void mnuDetails_Click(object sender, EventArgs e)
		{
			// Only the first selected row is used, and with no selection the click does nothing.
			// The row needs at least five sub-items, or the indexing below throws.
			if (lbLog.SelectedIndices.Count > 0) {
				System.Windows.Forms.ListViewItem item = this.lbLog.Items[lbLog.SelectedIndices[0]];
				String s = item.SubItems[0].Text + "\r\n" +
					item.SubItems[1].Text + "\r\n" +
					item.SubItems[2].Text + "\r\n" +
					item.SubItems[3].Text + "\r\n" +
					item.SubItems[4].Text + "\r\n";
				MessageBox.Show(s, "Details", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			}
		}

		private void LogWindow_Load(object sender, EventArgs e)
		{
			// Load runs after InitializeComponent, so these lookups replace the English captions
			// the designer code set.
			mnuBack.Text = httpserv.Languages.getText("back");
			mnuDetails.Text = httpserv.Languages.getText("details");
			colCode.Text = httpserv.Languages.getText("httpcode");
			colIP.Text = httpserv.Languages.getText("remoteip");
			colMethod.Text = httpserv.Languages.getText("method");
			colUA.Text = httpserv.Languages.getText("useragent");
			colPath.Text = httpserv.Languages.getText("path");
		}

		private void lbLog_SelectedIndexChanged(object sender, EventArgs e)
		{

		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuDetails = new System.Windows.Forms.MenuItem();
			this.mnuBack = new System.Windows.Forms.MenuItem();
			this.lbLog = new System.Windows.Forms.ListView();
			this.colCode = new System.Windows.Forms.ColumnHeader();
			this.colMethod = new System.Windows.Forms.ColumnHeader();
			this.colPath = new System.Windows.Forms.ColumnHeader();
			this.colUA = new System.Windows.Forms.ColumnHeader();
			this.colIP = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.mnuDetails);
			this.mainMenu1.MenuItems.Add(this.mnuBack);
			// 
			// mnuDetails
			// 
			this.mnuDetails.Text = "Details";
			this.mnuDetails.Click += new System.EventHandler(this.mnuDetails_Click);
			// 
			// mnuBack
			// 
			this.mnuBack.Text = "Back";
			this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
			// 
			// lbLog
			// 
			this.lbLog.Columns.Add(this.colCode);
			this.lbLog.Columns.Add(this.colMethod);
			this.lbLog.Columns.Add(this.colPath);
			this.lbLog.Columns.Add(this.colUA);
			this.lbLog.Columns.Add(this.colIP);
			this.lbLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lbLog.FullRowSelect = true;
			this.lbLog.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lbLog.Location = new System.Drawing.Point(0, 0);
			this.lbLog.Name = "lbLog";
			this.lbLog.Size = new System.Drawing.Size(240, 268);
			this.lbLog.TabIndex = 1;
			this.lbLog.View = System.Windows.Forms.View.Details;
			this.lbLog.SelectedIndexChanged += new System.EventHandler(this.lbLog_SelectedIndexChanged);
			// 
			// colCode
			// 
			this.colCode.Text = "HTTP Code";
			this.colCode.Width = 35;
			// 
			// colMethod
			// 
			this.colMethod.Text = "Method";
			this.colMethod.Width = 35;
			// 
			// colPath
			// 
			this.colPath.Text = "Path";
			this.colPath.Width = 100;
			// 
			// colUA
			// 
			this.colUA.Text = "User Agent";
			this.colUA.Width = 100;
			// 
			// colIP
			// 
			this.colIP.Text = "Remote IP";
			this.colIP.Width = 100;
			// 
			// LogWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.lbLog);
			this.Menu = this.mainMenu1;
			this.Name = "LogWindow";
			this.Text = "Remote Access - Log";
			this.Load += new System.EventHandler(this.LogWindow_Load);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion
	}
}
