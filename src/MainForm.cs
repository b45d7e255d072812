/*
 * Builds the window where the user picks an OS version and up to sixteen items, types the phone's
 * IP address and root password, and starts a backup or restore. Each tick is stored in Settings as
 * it changes. Each run makes a fresh BackupApp and a worker thread that opens the SSH connection,
 * runs the job and closes the connection. The worker reaches the form only through Status and
 * Invoke. Cancel sets the run's flag and closes the connection, so a transfer that is blocked
 * fails.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using IBU4.Properties;

namespace IBU4
{
    class MainForm : Form
    {
        #region Attributes

        private ComboBox cbVersion = new ComboBox(); //The iPhone OS version
        /// <summary>
        /// Box i is bound to setting cb{i} and labelled with names[firstIds[i]].
        /// </summary>
        private CheckBox[] cbs = new CheckBox[16]; //The item boxes cb0 to cb15
        private TextBox tbIP = new TextBox(); //The iPhone's IP address
        private TextBox tbPassword = new TextBox(); //The iPhone's root password
        private Label lblStatus = new Label(); //The status line
        private BackupApp app; //The backup or restore that runs
        private SSHConnect SSHConnect; //Its connection to the iPhone
        //The first element id that RunCBTest ties to each box
        private static readonly int[] firstIds = { 0, 1, 3, 7, 8, 4, 5, 6, 11, 12, 18, 15, 16, 13, 9, 21 };
        #endregion



        #region methods

        public MainForm()
        {
            Text = "iPhone Backup";
            ClientSize = new System.Drawing.Size(560, 330);
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);
            cbVersion.DropDownStyle = ComboBoxStyle.DropDownList;
            cbVersion.Width = 170;
            cbVersion.Items.AddRange(new object[] { "iPhone OS 1.1.3-2.2", "iPhone OS 3.0", "iPhone OS 3.1", "iOS 4.0", "iOS 5" });
            cbVersion.SelectedItem = Settings.Default.Version;
            cbVersion.SelectedIndexChanged += delegate
            {
                // The choice is stored first, and then the labels are rebuilt from a new
                // BackupApp.
                Settings.Default.Version = (string)cbVersion.SelectedItem;
                ShowNames();
            };
            panel.Controls.Add(cbVersion);
            panel.SetFlowBreak(cbVersion, true);
            for (int i = 0; i < cbs.Length; i++)
            {
                cbs[i] = new CheckBox();
                cbs[i].Width = 170;
                // OnPropertyChanged writes each tick into Settings at once, so a run started right
                // after a click sees it; "cb" + i must match the Settings property names cb0 to
                // cb15.
                cbs[i].DataBindings.Add("Checked", Settings.Default, "cb" + i, false, DataSourceUpdateMode.OnPropertyChanged);
                panel.Controls.Add(cbs[i]);
            }
            // Runs only after all 16 boxes exist, since ShowNames writes to every one of them.
            ShowNames();
            panel.SetFlowBreak(cbs[15], true);
            panel.Controls.Add(new Label { Text = "IP address", Width = 70 });
            panel.Controls.Add(tbIP);
            panel.Controls.Add(new Label { Text = "Password", Width = 70 });
            tbPassword.UseSystemPasswordChar = true;
            panel.Controls.Add(tbPassword);
            panel.SetFlowBreak(tbPassword, true);
            AddButton(panel, "Backup", Backup);
            AddButton(panel, "Restore", Restore);
            AddButton(panel, "Cancel", Cancel);
            lblStatus.Width = 540;
            panel.Controls.Add(lblStatus);
            // Ticks, version and LastBackup are written to disk only here, when the window closes.
            FormClosing += delegate { Settings.Default.Save(); };
        }

        private void AddButton(FlowLayoutPanel panel, string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Click += click;
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Labels each box with the name of its first element in the chosen OS version
        /// </summary>
        private void ShowNames()
        {
            try
            {
                // Names are indexed by element id through firstIds; for example, box 14 gets
                // names[9], which in the iOS 4.0 list is "Safari bookmarks".
                string[] names = new BackupApp().GetNames();
                for (int i = 0; i < cbs.Length; i++)
                    cbs[i].Text = names[firstIds[i]];
            }
            catch (NullReferenceException)
            {
                //the list could not be loaded, and BackupApp has said so
            }
        }

        private void Backup(object sender, EventArgs e)
        {
            Start(delegate
            {
                // The steps run in this order: choose the items, size them, name the .ipb, copy
                // from the phone, then zip; Zipit sets LastBackup, which the final status line
                // shows.
                app.RunCBTest(true);
                Status("Backing up " + app.CalcTotalSize(SSHConnect) + " bytes...");
                app.nameBackupPath();
                app.Backup(SSHConnect);
                app.Zipit();
                // The question box is shown through Invoke so that it runs on the UI thread, and
                // the worker waits for the answer.
                Invoke((MethodInvoker)delegate
                {
                    if (app.askYesNoQuestion("Extra copy", "Save an extra copy of the backup?") == DialogResult.Yes)
                        app.SaveExtra();
                });
                Status("Backup saved to " + Settings.Default.LastBackup);
            });
        }

        private void Restore(object sender, EventArgs e)
        {
            // The dialog runs on the UI thread before the worker starts, and it opens on the last
            // backup.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "iPhone Backup Utility File (*.ipb)|*.ipb";
            ofd.FileName = Settings.Default.LastBackup;
            if (ofd.ShowDialog() != DialogResult.OK)
                return;
            Start(delegate
            {
                app.UnzipAndList(ofd.FileName);
                // A cancelled unzip ends the job without restoring anything.
                if (app._cancelled)
                    return;
                app.RunCBTest(false);
                // The same id list feeds both the size and the restore, so the two match.
                int[] ids = app.GetRestoreIds();
                Status("Restoring " + app.RestoreSize(app._resPath, ids, true, true) + " bytes...");
                app.Restore(SSHConnect, ofd.FileName, ids, app._resPath);
                Status("Restored from " + ofd.FileName);
            });
        }

        private void Cancel(object sender, EventArgs e)
        {
            // No run has started yet, so there is nothing to stop.
            if (app == null)
                return;
            // The flag is set before Close, so the worker's catch sees it and shows no error for
            // the failure that Close causes.
            app._cancelled = true;
            if (SSHConnect != null)
                SSHConnect.Close();
            Status("Cancelled");
        }

        /// <summary>
        /// Connects and runs a backup or restore off the UI thread, if the IP address is a good one
        /// </summary>
        private void Start(ThreadStart job)
        {
            // Each run gets its own BackupApp, and a run still in progress keeps its old one
            // through running.
            app = new BackupApp();
            SSHConnect = null;
            if (app._cancelled) //the list could not be loaded, and BackupApp has said so
                return;
            if (!app.ipOK(tbIP.Text))
            {
                app.ShowError("Wrong IP address", "Please type the iPhone's IP address.", "100");
                return;
            }
            BackupApp running = app;
            // The text boxes are read here on the UI thread, not inside the worker.
            string ip = tbIP.Text, password = tbPassword.Text;
            new Thread(delegate()
            {
                // This is kept local so the thread closes its own connection even if a later Start
                // replaces the SSHConnect field.
                SSHConnect connection = null;
                try
                {
                    Status("Connecting to " + ip + "...");
                    // The field is set so Cancel can close it; if login fails, the constructor
                    // throws and control goes to the catch.
                    connection = SSHConnect = new SSHConnect(ip, password);
                    job();
                }
                catch (Exception ex)
                {
                    if (!running._cancelled)
                        running.ShowError("Error", "The backup or restore could not be finished.", "300", ex);
                }
                // Reached after success or after a caught exception, since the catch takes every
                // Exception.
                if (connection != null)
                    connection.Close();
            }).Start();
        }

        private void Status(string text)
        {
            // Invoke blocks the worker until the label has been set on the UI thread.
            Invoke((MethodInvoker)delegate { lblStatus.Text = text; });
        }

        #endregion
    }
}
