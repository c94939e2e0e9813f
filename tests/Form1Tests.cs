using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternetBlockerTool.Tests
{
    // Starts stubs/server.py, the stand-in for the maker's server, on a free port
    public class Server : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        public readonly string Url;
        private readonly Process process;

        public Server()
        {
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "server.py") + "\" --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Url = process.StandardOutput.ReadLine().Split(' ').Last();
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class Form1Tests : IClassFixture<Server>, IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private const string UserJson = "{\"Name\":\"Jane Doe\",\"Phone\":\"555-0199\"}";
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string data;
        private readonly string rules;

        public Form1Tests(Server server)
        {
            Properties.Settings.Default["ServerUrl"] = server.Url;
            data = Path.Combine(home, "Internet Blocker by Contoso Tools");
            rules = Path.Combine(home, "netsh_rules");
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("NETSH_RULES", rules);
        }

        public void Dispose()
        {
            // takes the quit message that Application.Exit leaves where no message loop runs
            Application.DoEvents();
            Directory.Delete(home, true);
        }

        private string Data(string file)
        {
            return Path.Combine(data, file);
        }

        // Runs the call and answers each dialog it opens in turn: fills in the answer and accepts it, or closes it where the answer is null. Returns what each dialog said.
        private static List<string> Answer(Action call, params string[] answers)
        {
            var said = new List<string>();
            var seen = new HashSet<Form>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && seen.Add(f));
                if (dialog == null)
                    return;
                var message = dialog.GetType().GetField("msgbox_text", Private);
                said.Add(message == null ? dialog.Text : (string)message.GetValue(dialog));
                string answer = said.Count <= answers.Length ? answers[said.Count - 1] : null;
                if (answer == null)
                {
                    dialog.Close();
                    return;
                }
                foreach (Control box in Descendants(dialog).Where(c => c is TextBox || (c as ComboBox)?.DropDownStyle == ComboBoxStyle.DropDown))
                    box.Text = answer;
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
            try
            {
                call();
            }
            finally
            {
                timer.Dispose();
            }
            return said;
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        // Raises a control's event, such as Load or Click, as Windows Forms does
        private static void Raise(Control control, string name)
        {
            control.GetType().GetMethod("On" + name, Private).Invoke(control, new object[] { EventArgs.Empty });
        }

        // The main window as Form1_Load leaves it past the licence check, which the stand-in refuses: tests of the buttons start behind it
        private Form1 Opened()
        {
            var form = new Form1();
            typeof(Form1).GetField("blockedListPath", Private).SetValue(form, Data("blocked_programs.json"));
            typeof(Form1).GetField("dummyHwidMapPath", Private).SetValue(form, Data("dummy_hwid_map.json"));
            typeof(Form1).GetMethod("LoadDummyMap", Private).Invoke(form, null);
            typeof(Form1).GetMethod("LoadBlockedPrograms", Private).Invoke(form, null);
            return form;
        }

        // Picks the EXE in the Browse EXE file dialog
        private string Select(Form1 form, string name)
        {
            string exe = Path.Combine(home, name);
            File.WriteAllText(exe, "");
            Answer(() => Click(form, "Browse EXE"), exe);
            return exe;
        }

        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(done());
        }

        private string Rules()
        {
            return File.Exists(rules) ? File.ReadAllText(rules) : "";
        }

        private static void Click(Form1 form, string button)
        {
            Raise(form.Controls.OfType<Button>().Single(b => b.Text == button), "Click");
        }

        [Fact]
        public void FirstStartAsksUserRegistersHwidAndEndsAtRefusedLicence()
        {
            var form = new Form1();
            var said = Answer(() => Raise(form, "Load"), "Jane Doe", "555-0199");
            Assert.Equal(new[] { "User Info", "User Info", "License expired or invalid. Contact 555-0100." }, said);
            Assert.Equal("1.0.0", File.ReadAllText(Data("version.txt")));
            Assert.Equal("UNKNOWN_HWID", File.ReadAllText(Data("hwid.txt")));
            Assert.Contains("Application started.", File.ReadAllText(Data("debug.log")));
            Assert.Equal(UserJson, File.ReadAllText(Data("user.json")));
            Assert.Equal("{\"status\": \"registered\", \"hwid\": \"UNKNOWN_HWID\", \"name\": \"Jane Doe\", \"phone\": \"555-0199\"}", File.ReadAllText(Data("hwid_server_response.json")));
            Assert.True(File.Exists(Data("hwid_sent.txt")));
        }

        [Fact]
        public void LaterStartAsksNothingRegistersNothingAndOffersNewerVersion()
        {
            File.WriteAllText(Data("user.json"), UserJson);
            File.WriteAllText(Data("hwid_sent.txt"), "sent");
            File.WriteAllText(Data("version.txt"), "0.9.0");
            var said = Answer(() => Raise(new Form1(), "Load"));
            Assert.Equal(new[] { "New version available.\nCurrent: 0.9.0\nLatest: 1.0.0\nDownload now?", "License expired or invalid. Contact 555-0100." }, said);
            Assert.False(File.Exists(Data("hwid_server_response.json")));
            Application.DoEvents();
            // the update accepted, its download fails: the stand-in serves no installer
            said = Answer(() => { var form = new Form1(); Raise(form, "Load"); WaitFor(() => { Application.DoEvents(); return form.IsDisposed; }); }, "");
            Assert.StartsWith("Update failed: The remote server returned an error", said.Last());
            Assert.Equal("0.9.0", File.ReadAllText(Data("version.txt")));
        }

        [Fact]
        public void StartWithServerDownShowsBothErrorsAndEndsBeforeLicence()
        {
            Properties.Settings.Default["ServerUrl"] = "http://127.0.0.1:1";
            File.WriteAllText(Data("user.json"), UserJson);
            var said = Answer(() => Raise(new Form1(), "Load"));
            Assert.Equal(2, said.Count);
            Assert.StartsWith("Error sending HWID: ", said[0]);
            Assert.StartsWith("Could not check for updates: ", said[1]);
            Assert.False(File.Exists(Data("hwid_sent.txt")));
        }

        [Fact]
        public void BrowseSelectsThePickedExe()
        {
            var form = Opened();
            string exe = Select(form, "app.exe");
            Assert.Equal(exe, form.Controls.OfType<Label>().Single().Text);
        }

        [Fact]
        public void BlockAddsFirewallRuleAndKeepsProgramListed()
        {
            var form = Opened();
            Assert.Equal(new[] { "Please select an EXE first." }, Answer(() => Click(form, "Block Internet")));
            string exe = Select(form, "my app.exe");
            Assert.Equal(new[] { "Internet access blocked for selected software." }, Answer(() => Click(form, "Block Internet")));
            WaitFor(() => Rules() == "Block_my app.exe\t" + exe + "\n");
            Assert.Equal("[\"" + exe + "\"]", File.ReadAllText(Data("blocked_programs.json")));
            Assert.Equal(new[] { exe }, Opened().Controls.OfType<ListBox>().Single().Items.Cast<string>());
        }

        [Fact]
        public void UnblockDeletesRuleOfSelectedProgram()
        {
            var form = Opened();
            Assert.Equal(new[] { "Select a program to unblock." }, Answer(() => Click(form, "Unblock Internet")));
            Select(form, "app.exe");
            Answer(() => Click(form, "Block Internet"));
            WaitFor(() => Rules() != "");
            var list = form.Controls.OfType<ListBox>().Single();
            list.SelectedIndex = 0;
            Assert.Equal(new[] { "Program unblocked." }, Answer(() => Click(form, "Unblock Internet")));
            WaitFor(() => Rules() == "");
            Assert.Empty(list.Items);
            Assert.Equal("[]", File.ReadAllText(Data("blocked_programs.json")));
        }

        [Fact]
        public void DummyHwidIsStoredForSelectedExeAndReverted()
        {
            var form = Opened();
            Assert.Equal(new[] { "Please select an EXE." }, Answer(() => Click(form, "Assign Dummy HWID")));
            Assert.False(File.Exists(Data("dummy_hwid_map.json")));
            string exe = Select(form, "app.exe");
            Assert.Equal(new[] { "Dummy HWID", "Dummy HWID set." }, Answer(() => Click(form, "Assign Dummy HWID"), "DUMMY-1"));
            Assert.Equal("{\"" + exe + "\":\"DUMMY-1\"}", File.ReadAllText(Data("dummy_hwid_map.json")));
            form = Opened();
            Select(form, "app.exe");
            Assert.Equal(new[] { "Dummy HWID reverted.", "No dummy HWID to revert." }, Answer(() => { Click(form, "Revert Dummy HWID"); Click(form, "Revert Dummy HWID"); }));
            Assert.Equal("{}", File.ReadAllText(Data("dummy_hwid_map.json")));
        }
    }
}
