using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
using System.Drawing;
using System.ComponentModel;

namespace InternetBlockerTool
{
    public class Form1 : Form
    {
        private string selectedExePath = "";
        private List<string> blockedPrograms = new List<string>();
        private string appDataFolder;
        private string blockedListPath;
        private string hwidPath;
        private string userInfoPath;
        private string versionFilePath;
        private string expiryDaysRemaining = "Unknown";
        private string currentVersion = "1.0.0";
        private string debugLogPath;
        private string dummyHwidMapPath;
        private Dictionary<string, string> dummyHwidMap = new Dictionary<string, string>();
        private string hwidSentFlagPath;
        private System.Windows.Forms.Label licenseStatusLabel;

        public Form1()
        {
            InitializeControls();
        }

        private void InitializeControls()
        {
            this.Text = "Internet Blocker by Contoso Tools";
            this.Width = 620;
            this.Height = 500;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            browseButton = new Button { Text = "Browse EXE", Left = 20, Top = 20, Width = 100 };
            blockButton = new Button { Text = "Block Internet", Left = 130, Top = 20, Width = 120 };
            unblockButton = new Button { Text = "Unblock Internet", Left = 260, Top = 20, Width = 120 };
            Button setDummyButton = new Button { Text = "Assign Dummy HWID", Left = 390, Top = 20, Width = 150 };
            Button revertDummyButton = new Button { Text = "Revert Dummy HWID", Left = 390, Top = 55, Width = 150 };
            exePathLabel = new Label { Text = "Selected EXE Path", Left = 20, Top = 60, Width = 550, AutoSize = false, Height = 20 };
            blockedListBox = new ListBox { Left = 20, Top = 90, Width = 550, Height = 200 };

            browseButton.Click += browseButton_Click;
            blockButton.Click += blockButton_Click;
            unblockButton.Click += unblockButton_Click;
            setDummyButton.Click += setDummyButton_Click;
            revertDummyButton.Click += revertDummyButton_Click;

            this.Controls.Add(browseButton);
            this.Controls.Add(blockButton);
            this.Controls.Add(unblockButton);
            this.Controls.Add(setDummyButton);
            this.Controls.Add(revertDummyButton);
            this.Controls.Add(exePathLabel);
            this.Controls.Add(blockedListBox);

            this.Load += Form1_Load;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Internet Blocker by Contoso Tools");
            Directory.CreateDirectory(appDataFolder);
            debugLogPath = Path.Combine(appDataFolder, "debug.log");
            hwidPath = Path.Combine(appDataFolder, "hwid.txt");
            userInfoPath = Path.Combine(appDataFolder, "user.json");
            blockedListPath = Path.Combine(appDataFolder, "blocked_programs.json");
            versionFilePath = Path.Combine(appDataFolder, "version.txt");
            dummyHwidMapPath = Path.Combine(appDataFolder, "dummy_hwid_map.json");
            Log("Application started.");
            LoadDummyMap();
            if (File.Exists(versionFilePath))
                currentVersion = File.ReadAllText(versionFilePath).Trim();
            else
                File.WriteAllText(versionFilePath, currentVersion);
            // No file has been browsed yet, so selectedExePath still holds its initial value; the
            // map entry for that key, if any, replaces the machine ID that is stored, registered
            // and license-checked.
            var hwid = GetEffectiveHWID(GetHWID());
            try
            {
                File.WriteAllText(hwidPath, hwid);
            }
            catch
            {
                Log("Failed to write HWID.");
            }
            hwidSentFlagPath = Path.Combine(appDataFolder, "hwid_sent.txt");
            // This must run before the send below, because SendHWIDToServer gives up when
            // user.json is absent.
            AskForUserInfo();
            // The flag file makes registration happen once per install; it is written only after a
            // successful upload, so a failed send is retried on the next start.
            if (!File.Exists(hwidSentFlagPath))
            {
                SendHWIDToServer(hwid, hwidSentFlagPath); // will write flag only if success
            }

            // NOW check for updates
            if (!CheckForUpdates())
                return;
            LoadBlockedPrograms();

            if (!CheckLicense(hwid))
            {
                System.Windows.Forms.MessageBox.Show("License expired or invalid. Contact 555-0100.");
                System.Windows.Forms.Application.Exit();
            }

            // The label is built after CheckLicense because that call fills expiryDaysRemaining.
            licenseStatusLabel = new System.Windows.Forms.Label
            {
                Text = "License: " + expiryDaysRemaining + " | Version: " + currentVersion,
                AutoSize = true,
                ForeColor = System.Drawing.Color.Green,
                Location = new System.Drawing.Point(20, 310)
            };
            this.Controls.Add(licenseStatusLabel);
        }

        // ---------- BROWSE FILE ----------
        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Executable Files|*.exe";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    selectedExePath = openFileDialog.FileName;
                    exePathLabel.Text = selectedExePath;
                }
            }
        }

        // ---------- BLOCK EXE ----------
        private void blockButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedExePath))
            {
                MessageBox.Show("Please select an EXE first.");
                return;
            }

            // The rule name uses only the file name, so executables with the same name in
            // different folders share one rule name.
            string ruleName = "Block_" + System.IO.Path.GetFileName(selectedExePath);

            // The "runas" verb needs UseShellExecute = true and raises a UAC prompt, because
            // changing firewall rules needs elevation; declining it throws, which the catch below
            // reports.
            var psi = new ProcessStartInfo("netsh",
                $"advfirewall firewall add rule name=\"{ruleName}\" dir=out action=block program=\"{selectedExePath}\" enable=yes")
            {
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                var process = Process.Start(psi);
                // Waiting and checking the exit code means a path is recorded only once netsh has
                // accepted the rule.
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("netsh exited with code " + process.ExitCode);

                // Add to list
                if (!blockedPrograms.Contains(selectedExePath))
                {
                    blockedPrograms.Add(selectedExePath);
                    SaveBlockedPrograms();
                    // Reloading from disk keeps the list box the same as the saved file.
                    LoadBlockedPrograms();
                }

                MessageBox.Show("Internet access blocked for selected software.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        // ---------- UNBLOCK EXE ----------
        private void unblockButton_Click(object sender, EventArgs e)
        {
            if (blockedListBox.SelectedItem == null)
            {
                MessageBox.Show("Select a program to unblock.");
                return;
            }

            // List box items are the stored full paths, so this text is the exe path.
            string selectedExe = blockedListBox.SelectedItem.ToString();
            string ruleName = "Block_" + Path.GetFileName(selectedExe);


            // The program filter limits deletion to rules with this name that also target this
            // exact path.
            var psi = new ProcessStartInfo("netsh",
                $"advfirewall firewall delete rule name=\"{ruleName}\" program=\"{selectedExe}\"")
            {
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                Process.Start(psi);

                // Remove from blocked programs
                blockedPrograms.Remove(selectedExe);
                SaveBlockedPrograms();
                LoadBlockedPrograms();

                MessageBox.Show("Program unblocked.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        // ---------- SAVE / LOAD ----------
        private void SaveBlockedPrograms()
        {
            File.WriteAllText(blockedListPath, JsonConvert.SerializeObject(blockedPrograms));
        }

        private void LoadBlockedPrograms()
        {
            // If the file is missing, the in-memory list is kept as it is.
            if (File.Exists(blockedListPath))
                blockedPrograms = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(blockedListPath));

            blockedListBox.Items.Clear();
            foreach (var program in blockedPrograms)
            {
                blockedListBox.Items.Add(program);
            }
        }

        /// <summary>
        /// Reads the SMBIOS UUID through WMI and takes the first instance; any error, or no
        /// instance, yields the fixed fallback, so every such machine reports the same ID.
        /// </summary>
        private string GetHWID()
        {
            try
            {
                using (var mbs = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    foreach (var mo in mbs.GetInstances())
                    {
                        return mo.Properties["UUID"].Value.ToString();
                    }
                }
            }
            catch
            {
                return "UNKNOWN_HWID";
            }
            return "UNKNOWN_HWID";
        }

        // DUMMY HWID LOGIC
        private string GetEffectiveHWID(string realHwid)
        {
            if (dummyHwidMap.ContainsKey(selectedExePath))
                return dummyHwidMap[selectedExePath];
            return realHwid;
        }

        private void setDummyButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedExePath))
            {
                MessageBox.Show("Please select an EXE.");
                return;
            }
            // InputBox returns an empty string on Cancel, and that empty string is then stored as
            // the dummy ID.
            string dummy = Interaction.InputBox("Enter dummy HWID:", "Dummy HWID", "");
            dummyHwidMap[selectedExePath] = dummy;
            SaveDummyMap();
            MessageBox.Show("Dummy HWID set.");
        }

        private void revertDummyButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedExePath))
            {
                MessageBox.Show("Please select an EXE.");
                return;
            }
            if (dummyHwidMap.ContainsKey(selectedExePath))
            {
                dummyHwidMap.Remove(selectedExePath);
                SaveDummyMap();
                MessageBox.Show("Dummy HWID reverted.");
            }
            else
            {
                MessageBox.Show("No dummy HWID to revert.");
            }
        }

        private void SaveDummyMap()
        {
            File.WriteAllText(dummyHwidMapPath, Newtonsoft.Json.JsonConvert.SerializeObject(dummyHwidMap));
        }

        private void LoadDummyMap()
        {
            // Loading replaces the whole dictionary, keyed by full exe path.
            if (File.Exists(dummyHwidMapPath))
                dummyHwidMap = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(dummyHwidMapPath));
        }

        // UPDATE CHECK FUNCTION
        private bool CheckForUpdates()
        {
            Log("Checking for updates...");
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The reply must be a JSON object of strings containing "latestVersion"; a
                    // missing key throws, and the catch below then closes the app.
                    string json = client.DownloadString(Properties.Settings.Default.ServerUrl + "/api/latest_version");
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    string latest = data["latestVersion"];
                    Log("Current version: " + currentVersion + ", Latest version: " + latest);

                    // This is plain string inequality, not ordering: current "1.0.1" against
                    // latest "1.0.0" still prompts.
                    if (latest != currentVersion)
                    {
                        DialogResult res = MessageBox.Show(
                            "New version available.\nCurrent: " + currentVersion + "\nLatest: " + latest + "\nDownload now?",
                            "Update Available", MessageBoxButtons.OKCancel);
                        // Cancel falls through to return true, so startup continues on the current
                        // version.
                        if (res == DialogResult.OK)
                        {
                            string updateUrl = Properties.Settings.Default.ServerUrl + "/downloads/update_installer";
                            string savePath = Path.Combine(appDataFolder, "update_installer.exe");
                            Log("Downloading update from: " + updateUrl);

                            // Progress bar UI
                            Form progressForm = new Form
                            {
                                Width = 400,
                                Height = 100,
                                Text = "Downloading Update...",
                                StartPosition = FormStartPosition.CenterScreen
                            };
                            ProgressBar progressBar = new ProgressBar
                            {
                                Dock = DockStyle.Fill,
                                Style = ProgressBarStyle.Continuous
                            };
                            progressForm.Controls.Add(progressBar);
                            progressForm.Show();

                            using (WebClient downloader = new WebClient())
                            {
                                // WebClient raises these events on the UI thread that started the
                                // download, so the progress bar can be set directly.
                                downloader.DownloadProgressChanged += (s, e) => progressBar.Value = e.ProgressPercentage;
                                downloader.DownloadFileCompleted += (s, e) =>
                                {
                                    try
                                    {
                                        progressForm.Close();
                                        if (e.Cancelled || e.Error != null)
                                            throw e.Error ?? new OperationCanceledException();
                                        // version.txt is the source of currentVersion, so it is
                                        // updated before the installer is launched.
                                        File.WriteAllText(versionFilePath, latest);
                                        Process.Start(savePath);
                                        // Kill ends the process at once, without the normal
                                        // WinForms shutdown.
                                        Process.GetCurrentProcess().Kill();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Update failed: " + ex.Message);
                                        Application.Exit();
                                    }
                                };
                                downloader.DownloadFileAsync(new Uri(updateUrl), savePath);
                            }
                            // The method returns while the download is still running; the
                            // completion handler later ends the app either way.
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the update check closes the app, so it cannot be used without
                // reaching the server.
                Log("Update check failed: " + ex.ToString());
                MessageBox.Show("Could not check for updates: " + ex.Message);
                Application.Exit();
                return false;
            }
            return true;
        }

        private void Log(string msg)
        {
            try
            {
                // Logging errors are swallowed so that logging can never break a caller; the
                // timestamp uses the current culture.
                File.AppendAllText(debugLogPath, "[" + DateTime.Now + "] " + msg + Environment.NewLine);
            }
            catch { }
        }

        private void AskForUserInfo()
        {
            // The presence of user.json is the only "already asked" marker; cancelled prompts save
            // empty strings and are not asked again.
            if (File.Exists(userInfoPath))
                return; // Already asked

            string name = Interaction.InputBox("Enter your full name:", "User Info", "");
            string phone = Interaction.InputBox("Enter your phone number:", "User Info", "");
            var userInfo = new UserInfo { Name = name, Phone = phone };
            File.WriteAllText(userInfoPath, JsonConvert.SerializeObject(userInfo));
        }

        private void SendHWIDToServer(string hwid, string flagPath)
        {
            try
            {
                if (!File.Exists(userInfoPath))
                {
                    Log("User info file not found, aborting HWID send.");
                    return;
                }

                var userInfo = JsonConvert.DeserializeObject<UserInfo>(File.ReadAllText(userInfoPath));
                // The ID, name and phone are written to debug.log in plain text.
                Log("Preparing to send HWID...\nHWID: " + hwid + "\nName: " + userInfo.Name + "\nPhone: " + userInfo.Phone);

                using (WebClient client = new WebClient())
                {
                    var data = new System.Collections.Specialized.NameValueCollection
                    {
                        ["hwid"] = hwid,
                        ["name"] = userInfo.Name,
                        ["phone"] = userInfo.Phone
                    };
                    // UploadValues sends a form-encoded POST; a non-success HTTP status throws, so
                    // the flag below is not written.
                    var response = client.UploadValues(Properties.Settings.Default.ServerUrl + "/api/register_hwid", "POST", data);
                    var responseString = System.Text.Encoding.UTF8.GetString(response);
                    Log("HWID API Response: " + responseString);

                    // Save the response
                    File.WriteAllText(Path.Combine(appDataFolder, "hwid_server_response.json"), responseString);

                    // Write flag only after successful send
                    File.WriteAllText(flagPath, "sent");
                }
                Log("HWID sent and flag written successfully.");
            }
            catch (Exception ex)
            {
                Log("HWID Send Error: " + ex.ToString());
                MessageBox.Show("Error sending HWID: " + ex.Message);
            }
        }

        private bool CheckLicense(string hwid)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string response = client.DownloadString(Properties.Settings.Default.ServerUrl + "/api/check_license?hwid=" + hwid);
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseResponse>(response);
                    // Only the exact status "active" counts; any other status returns false
                    // without changing expiryDaysRemaining.
                    if (data.status == "active")
                    {
                        // Parsing uses the current culture; an unparsable date throws, and the
                        // catch then reports "Failed to fetch".
                        DateTime expiry = DateTime.Parse(data.expiry);
                        // Days truncates toward zero: an expiry 2.9 days away shows "2 day(s)
                        // remaining", and an expiry just passed shows 0.
                        expiryDaysRemaining = string.Format("{0} day(s) remaining", (expiry - DateTime.Now).Days);
                        return true;
                    }
                }
            }
            catch
            {
                expiryDaysRemaining = "Failed to fetch";
            }
            return false;
        }

        /// <summary>
        /// Property names match the JSON keys "status" and "expiry".
        /// </summary>
        private class LicenseResponse
        {
            public string status { get; set; }
            public string expiry { get; set; }
        }

        /// <summary>
        /// Inside Form1 the name UserInfo resolves to this nested class, so this is the type saved
        /// to and read from user.json.
        /// </summary>
        public class UserInfo
        {
            public string Name { get; set; }
            public string Phone { get; set; }
        }

        // Dummy Designer Code
        private void InitializeComponent()
        {
            this.browseButton = new System.Windows.Forms.Button();
            this.blockButton = new System.Windows.Forms.Button();
            this.unblockButton = new System.Windows.Forms.Button();
            this.exePathLabel = new System.Windows.Forms.Label();
            this.blockedListBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(12, 12);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(100, 30);
            this.browseButton.TabIndex = 0;
            this.browseButton.Text = "Browse EXE";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // blockButton
            // 
            this.blockButton.Location = new System.Drawing.Point(120, 12);
            this.blockButton.Name = "blockButton";
            this.blockButton.Size = new System.Drawing.Size(130, 30);
            this.blockButton.TabIndex = 1;
            this.blockButton.Text = "Block Internet";
            this.blockButton.UseVisualStyleBackColor = true;
            this.blockButton.Click += new System.EventHandler(this.blockButton_Click);
            // 
            // unblockButton
            // 
            this.unblockButton.Location = new System.Drawing.Point(12, 280);
            this.unblockButton.Name = "unblockButton";
            this.unblockButton.Size = new System.Drawing.Size(150, 30);
            this.unblockButton.TabIndex = 2;
            this.unblockButton.Text = "Unblock Selected";
            this.unblockButton.UseVisualStyleBackColor = true;
            this.unblockButton.Click += new System.EventHandler(this.unblockButton_Click);
            // 
            // exePathLabel
            // 
            this.exePathLabel.AutoSize = true;
            this.exePathLabel.Location = new System.Drawing.Point(12, 60);
            this.exePathLabel.Name = "exePathLabel";
            this.exePathLabel.Size = new System.Drawing.Size(88, 13);
            this.exePathLabel.TabIndex = 3;
            this.exePathLabel.Text = "No EXE selected";
            // 
            // blockedListBox
            // 
            this.blockedListBox.HorizontalScrollbar = true;
            this.blockedListBox.Location = new System.Drawing.Point(12, 90);
            this.blockedListBox.Name = "blockedListBox";
            this.blockedListBox.Size = new System.Drawing.Size(581, 173);
            this.blockedListBox.TabIndex = 4;
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(681, 330);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.blockButton);
            this.Controls.Add(this.unblockButton);
            this.Controls.Add(this.exePathLabel);
            this.Controls.Add(this.blockedListBox);
            this.Name = "Form1";
            this.Text = "Internet Blocker by Contoso Tools";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        protected override void Dispose(bool disposing)
        {
            // components stays null unless it is assigned, and the check guards that case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.Button blockButton;
        private System.Windows.Forms.Button unblockButton;
        private System.Windows.Forms.Label exePathLabel;
        private System.Windows.Forms.ListBox blockedListBox;
    }

    static class Program
    {
        /// <summary>
        /// WinForms dialogs such as OpenFileDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must be called before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }

    /// <summary>
    /// Form1's code binds to its own nested UserInfo, not to this one.
    /// </summary>
    public class UserInfo
    {
        public string Name { get; set; }
        public string Phone { get; set; }
    }
}
