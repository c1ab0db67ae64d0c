/*
 * Asks a server about the current translation and program version, offers to download a newer
 * language file or program package, and, after a package download, launches it and exits. The
 * check button starts checkUpdate on a background thread, which reaches controls only through
 * Invoke with the delegates built in the constructor. checkUpdate and downloadFile share the
 * filename field. The update and t fields carry state from the worker to the Closed handler, which
 * aborts a still-running worker and, when update is set, starts the file in filename.
 */
namespace RemoteAccess2
{
    using httpserv;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Windows.Forms;
    using Util;

    public class UpdateWindow : Form
    {
        /// <summary>
        /// Sets the status box text and its color together; it is always called through Invoke from
        /// the worker thread.
        /// </summary>
        private dlgSetStatusText setText;
        private dlgBtnEnabled btnSetEnabled;
        /// <summary>
        /// A value of -1 hides the progress bar; any other value shows it and becomes its Value, so
        /// callers pass a percentage.
        /// </summary>
        private dlgSetProgress pbSetProgress;
        /// <summary>
        /// Worker running checkUpdate, or null when none is running; Closed aborts it while it is
        /// still set.
        /// </summary>
        private Thread t;
        /// <summary>
        /// Set only after the program package download finishes; it tells the Closed handler to
        /// launch filename and exit.
        /// </summary>
        private bool update;
        /// <summary>
        /// Path of the last downloaded file, either a language file or the package.
        /// </summary>
        private string filename;
        private IContainer components;
        private MainMenu mainMenu1;
        private Panel panel1;
        private Label lbTitle;
        private Button btnCheckNow;
        private Button btnCheckLater;
        private Label lbMsg;
        private ProgressBar pbDl;
        private TextBox lbStatus;

        public UpdateWindow()
        {
            this.InitializeComponent();
            // The worker hands these delegates to Invoke so that controls are changed only on the
            // thread that created them.
            this.setText = delegate (string txt, Color color) {
                this.lbStatus.Text = txt;
                this.lbStatus.ForeColor = color;
            };
            this.btnSetEnabled = delegate (Control btn, bool state) {
                btn.Enabled = state;
            };
            this.pbSetProgress = delegate (ProgressBar pb, int state) {
                if (state == -1)
                {
                    pb.Visible = false;
                }
                else
                {
                    pb.Visible = true;
                    pb.Value = state;
                }
            };
        }

        private void btnCheckLater_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void checkUpdate()
        {
            // Set only for the OK and MARKETPLACE answers, where the window stays open to show the
            // result.
            bool showStatus = false;
            ConnMgr mgr = new ConnMgr();
            try
            {
                // Both buttons are disabled during the check so a second worker cannot be started.
                this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckNow, false });
                this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckLater, false });
                if (!mgr.DoConnect("http://www.wifiremote.example"))
                {
                    this.Invoke(this.setText, new object[] { Languages.getText("connectionerror"), Color.Red });
                    this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckNow, true });
                    this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckLater, true });
                }
                this.Invoke(this.setText, new object[] { Languages.getText("pleasewait"), Color.Gray });
                string twoLetterISOLanguageName = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                string revisionText = Languages.getText("TRANSLATIONREVISION");
                string langRevision = "0";
                // If getText returns the key itself, the entry is treated as missing and revision
                // 0 is sent.
                if (revisionText != "TRANSLATIONREVISION")
                {
                    langRevision = revisionText;
                }
                // The query carries the program version, the two-letter UI language such as de,
                // and the translation revision.
                string requestUriString = "http://www.wifiremote.example/updates/?product=wifiremoteaccess&version=" + Settings.VERSION + "&lang=" + twoLetterISOLanguageName + "&langrevision=" + langRevision;
                HttpWebRequest request = WebRequest.Create(requestUriString) as HttpWebRequest;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string translationAnswer = reader.ReadToEnd();
                reader.Close();
                response.Close();
                // Any answer other than NOT FOUND becomes the question text; Yes downloads the
                // language file.
                if ((translationAnswer != "NOT FOUND") && (MessageBox.Show(translationAnswer, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes))
                {
                    string url = "http://www.wifiremote.example/download/wrm/?lang=" + twoLetterISOLanguageName;
                    // The file is named by the language code, for example res\languages\de.
                    // Forward slashes in the app path become backslashes.
                    this.filename = AppPath.getAppPath().Replace('/', '\\') + @"\res\languages\" + twoLetterISOLanguageName;
                    this.downloadFile(url, this.filename);
                    // Hides the progress bar after the download; the new translation takes effect
                    // only after a restart.
                    this.Invoke(this.pbSetProgress, new object[] { this.pbDl, -1 });
                    MessageBox.Show("Please restart the application to apply this change");
                }
                // Second request without language parameters; OK and MARKETPLACE are handled
                // below, and any other answer means an update is offered.
                HttpWebRequest versionRequest = WebRequest.Create("http://www.wifiremote.example/updates/?product=wifiremoteaccess&version=" + Settings.VERSION) as HttpWebRequest;
                HttpWebResponse versionResponse = versionRequest.GetResponse() as HttpWebResponse;
                StreamReader versionReader = new StreamReader(versionResponse.GetResponseStream());
                string versionAnswer = versionReader.ReadToEnd();
                versionReader.Close();
                versionResponse.Close();
                Color statusColor = Color.Black;
                switch (versionAnswer)
                {
                    case "OK":
                        versionAnswer = Languages.getText("updatenone");
                        statusColor = Color.Green;
                        showStatus = true;
                        break;

                    case "MARKETPLACE":
                        versionAnswer = Languages.getText("updatemarketplace");
                        statusColor = Color.Blue;
                        showStatus = true;
                        break;

                    // The package is offered, and the window closes whether or not the user
                    // accepts it.
                    default:
                        if (MessageBox.Show(Languages.getText("installupdate").Replace(@"\n", "\n"), "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            this.Invoke(this.setText, new object[] { Languages.getText("downloadingupdate"), statusColor });
                            string packageUrl = "http://www.wifiremote.example/download/?id=16";
                            this.filename = AppPath.getAppPath().Replace('/', '\\') + @"\WIFI_Remote_Access.cab";
                            this.downloadFile(packageUrl, this.filename);
                            // Set only after downloadFile returns without throwing, so a failed
                            // download never reaches the launch in Closed.
                            this.update = true;
                        }
                        this.t = null; // closing must not abort this thread, whose abort handler would clear update
                        this.Invoke(new noParam(delegate {
                            this.Close();
                        }));
                        break;
                }
                if (showStatus)
                {
                    this.Invoke(this.setText, new object[] { versionAnswer, statusColor });
                    this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckLater, true });
                }
            }
            catch (ThreadAbortException)
            {
                this.update = false;
            }
            catch (ObjectDisposedException)
            {
                this.update = false;
            }
            catch (Exception exception)
            {
                // Other failures, such as network errors, show the message in red and re-enable
                // both buttons so the user can retry.
                this.Invoke(this.setText, new object[] { Languages.getText("updateerrorstatus") + "\r\n" + exception.Message, Color.Red });
                this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckNow, true });
                this.Invoke(this.btnSetEnabled, new object[] { this.btnCheckLater, true });
            }
            // The connection is released only if DoConnect stored a handle.
            if (mgr._connectionHandle != IntPtr.Zero)
            {
                ConnMgr.ConnMgrReleaseConnection(mgr._connectionHandle, 1);
            }
            // Clears the worker reference so a later close aborts nothing.
            this.t = null;
        }

        /// <summary>
        /// Streams the response into filename in 4 KB chunks and updates pbDl after each chunk
        /// through Invoke. It needs a known Content-Length and throws if the body ends before that
        /// many bytes arrive.
        /// </summary>
        public void downloadFile(string downloadUrl, string filename)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(downloadUrl);
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            Stream responseStream = response.GetResponseStream();
            // FileMode.Create truncates an existing file; FileShare.Read lets other readers open
            // it during the write.
            FileStream fileStream = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                int totalRead = 0;
                int read = 0;
                byte[] buffer = new byte[4096];
                // Without a length, neither the percentage nor the loop's end condition can be
                // computed, so the download is refused.
                if (response.ContentLength == -1L)
                {
                    throw new Exception("ContentLength == -1");
                }
                do
                {
                    read = responseStream.Read(buffer, 0, buffer.Length);
                    totalRead += read;
                    fileStream.Write(buffer, 0, read);
                    // Zero bytes before ContentLength is reached means the stream ended early,
                    // which is reported as a connection error.
                    if (read == 0)
                    {
                        this.Invoke(this.setText, new object[] { "...", Color.Orange });
                        throw new IOException(Languages.getText("connectionerror"));
                    }
                    // Percentage received so far; for example, 2048 of 8192 bytes gives 25. Float
                    // division avoids integer division yielding 0 until the end.
                    int state = (int) ((float) totalRead / response.ContentLength * 100f);
                    this.Invoke(this.pbSetProgress, new object[] { this.pbDl, state });
                    Thread.Sleep(1);
                }
                while (response.ContentLength > totalRead);
            }
            finally
            {
                // In finally so the file and response are released even when a read fails or the
                // length is missing.
                fileStream.Close();
                responseStream.Close();
                response.Close();
            }
        }

        private void btnCheckNow_Click(object sender, EventArgs e)
        {
            // A background thread does not keep the process alive; t is kept so Closed can abort
            // it.
            this.t = new Thread(new ThreadStart(this.checkUpdate));
            this.t.IsBackground = true;
            this.t.Start();
        }

        private void UpdateWindow_Load(object sender, EventArgs e)
        {
            this.btnCheckLater.Text = Languages.getText("checklater");
            this.btnCheckNow.Text = Languages.getText("checknow");
            // Translations store line breaks as a backslash followed by n; Replace turns them into
            // real newlines.
            this.lbMsg.Text = Languages.getText("updatemsg").Replace(@"\n", "\n");
            this.lbStatus.Text = Languages.getText("updatedefaultstatus").Replace(@"\n", "\n");
            this.lbTitle.Text = Languages.getText("updatetitle");
        }

        private void UpdateWindow_Closed(object sender, EventArgs e)
        {
            // A worker that is still running is aborted when the window closes.
            if (this.t != null)
            {
                this.t.Abort();
            }
            if (this.update)
            {
                // Runs the downloaded package, then ends the application through MainWindow.exit.
                ProcessStartInfo info = new ProcessStartInfo(this.filename, null);
                Process.Start(info);
                MainWindow.exit();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.panel1 = new Panel();
            this.lbTitle = new Label();
            this.btnCheckNow = new Button();
            this.btnCheckLater = new Button();
            this.lbMsg = new Label();
            this.pbDl = new ProgressBar();
            this.lbStatus = new TextBox();
            base.SuspendLayout();
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.BackColor = Color.FromArgb(49, 151, 200);
            this.panel1.Location = new Point(3, 25);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(220, 2);
            this.lbTitle.Font = new Font("Tahoma", 11f, FontStyle.Bold);
            this.lbTitle.ForeColor = Color.FromArgb(49, 151, 200);
            this.lbTitle.Location = new Point(3, 5);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new Size(217, 20);
            this.lbTitle.Text = "*";
            this.btnCheckNow.BackColor = Color.FromArgb(41, 129, 192);
            this.btnCheckNow.ForeColor = Color.White;
            this.btnCheckNow.Location = new Point(131, 175);
            this.btnCheckNow.Name = "btnCheckNow";
            this.btnCheckNow.Size = new Size(95, 45);
            this.btnCheckNow.TabIndex = 4;
            this.btnCheckNow.Text = "*";
            this.btnCheckNow.Click += new EventHandler(this.btnCheckNow_Click);
            this.btnCheckLater.BackColor = Color.FromArgb(41, 129, 192);
            this.btnCheckLater.ForeColor = Color.White;
            this.btnCheckLater.Location = new Point(131, 226);
            this.btnCheckLater.Name = "btnCheckLater";
            this.btnCheckLater.Size = new Size(95, 34);
            this.btnCheckLater.TabIndex = 5;
            this.btnCheckLater.Text = "*";
            this.btnCheckLater.Click += new EventHandler(this.btnCheckLater_Click);
            this.lbMsg.ForeColor = Color.Black;
            this.lbMsg.Location = new Point(4, 34);
            this.lbMsg.Name = "lbMsg";
            this.lbMsg.Size = new Size(220, 137);
            this.lbMsg.Text = "*";
            this.pbDl.Location = new Point(4, 267);
            this.pbDl.Name = "pbDl";
            this.pbDl.Size = new Size(220, 20);
            this.pbDl.Visible = false;
            this.lbStatus.BackColor = Color.FromArgb(241, 247, 250);
            this.lbStatus.BorderStyle = BorderStyle.None;
            this.lbStatus.Location = new Point(4, 175);
            this.lbStatus.Multiline = true;
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.ReadOnly = true;
            this.lbStatus.ScrollBars = ScrollBars.Vertical;
            this.lbStatus.Size = new Size(121, 85);
            this.lbStatus.TabIndex = 8;
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = Color.FromArgb(241, 247, 250);
            base.ClientSize = new Size(240, 268);
            base.Controls.Add(this.lbStatus);
            base.Controls.Add(this.pbDl);
            base.Controls.Add(this.lbMsg);
            base.Controls.Add(this.btnCheckLater);
            base.Controls.Add(this.btnCheckNow);
            base.Controls.Add(this.panel1);
            base.Controls.Add(this.lbTitle);
            base.Menu = this.mainMenu1;
            base.MinimizeBox = false;
            base.Name = "UpdateWindow";
            this.Text = "WIFI Remote Access";
            base.Load += new EventHandler(this.UpdateWindow_Load);
            base.Closed += new EventHandler(this.UpdateWindow_Closed);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Parameter order matches the object arrays that are passed to Invoke together with
        /// btnSetEnabled.
        /// </summary>
        private delegate void dlgBtnEnabled(Control btn, bool state);

        private delegate void dlgSetProgress(ProgressBar pb, int state);

        private delegate void dlgSetStatusText(string txt, Color color);

        /// <summary>
        /// Lets the worker run Close on the UI thread through Invoke.
        /// </summary>
        private delegate void noParam();
    }
}
