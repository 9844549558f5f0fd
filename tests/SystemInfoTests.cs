/*
 * Runs the SystemInfo program and its control under xUnit against a made Linux machine.
 * MadeMachine writes that machine's files under a new temp folder and points SYSTEMINFO_WMI_ROOT
 * at it, so the WMI replacement reads them. RunProgram starts the program's Main by reflection,
 * while WhenShown polls with a Windows Forms timer for a window by title, hands it to a check and
 * closes it, so each run ends by itself. Failures inside those callbacks wait in the shared
 * failure field until Rethrow throws them once the loop returns. Other facts host the control in a
 * plain form or call its methods directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SystemInfoControl = Mellero.Tool.SystemInfo;
using Xunit;

namespace SystemInfoTests {
    /// <summary>
    /// Runs the program and its control on the one UI thread of this process, against a made
    /// machine that the WMI replacement reads.
    /// </summary>
    public class SystemInfoTests {
        static void MadeMachine(string gpu) {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Both cpuinfo blocks have physical id 0, so they make one processor. The 0x0403
            // device is not a video class, so it needs no vendor file. gpu becomes the pci.ids
            // name of device 1c82. Of the disk names, the -part1 entry is dropped, and the other
            // two parse as usb Made, Stick_3.0, SERIAL123 and ata Made, SSD, DISK456.
            var files = new Dictionary<string, string> {
                ["etc/os-release"] = "NAME=Made\nPRETTY_NAME=\"Made Linux 1\"\n",
                ["proc/sys/kernel/osrelease"] = "6.1.0-made\n",
                ["proc/sys/kernel/arch"] = "x86_64\n",
                ["proc/meminfo"] = "MemTotal:       16671452 kB\nMemFree:         1024 kB\n",
                ["proc/cpuinfo"] = "processor\t: 0\nphysical id\t: 0\nmodel name\t: Made CPU\ncpu family\t: 6\nmodel\t\t: 158\nstepping\t: 10\n\n" +
                    "processor\t: 1\nphysical id\t: 0\nmodel name\t: Made CPU\ncpu family\t: 6\nmodel\t\t: 158\nstepping\t: 10\n",
                ["sys/bus/pci/devices/0000:01:00.0/class"] = "0x030000\n",
                ["sys/bus/pci/devices/0000:01:00.0/vendor"] = "0x10de\n",
                ["sys/bus/pci/devices/0000:01:00.0/device"] = "0x1c82\n",
                ["sys/bus/pci/devices/0000:00:1f.3/class"] = "0x040300\n",
                ["usr/share/misc/pci.ids"] = "# made\n10de  NVIDIA Corporation\n\t1c81  GP107\n\t1c82  " + gpu + "\n1af4  Red Hat, Inc.\n",
                ["proc/asound/cards"] = " 0 [PCH            ]: HDA-Intel - HDA Intel PCH\n                      HDA Intel PCH at 0xf7f10000 irq 32\n",
                ["dev/disk/by-id/usb-Made_Stick_3.0_SERIAL123-0:0"] = "",
                ["dev/disk/by-id/usb-Made_Stick_3.0_SERIAL123-0:0-part1"] = "",
                ["dev/disk/by-id/ata-Made_SSD_DISK456"] = "",
            };
            foreach (var file in files) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file.Key)));
                File.WriteAllText(Path.Combine(root, file.Key), file.Value);
            }
            // Set only after every file exists. The variable is process-wide, so it stays in force
            // for later facts until another call replaces it.
            Environment.SetEnvironmentVariable("SYSTEMINFO_WMI_ROOT", root);
        }

        static T Find<T>(Control parent, string name) where T : Control {
            // Searches the whole control tree and takes the first match, so a missing name throws
            // instead of returning null.
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>Once a window of this title is open, on whatever message loop runs then (a
        /// dialog's too), hands it to action and closes it; what action throws is rethrown by Rethrow.</summary>
        static void WhenShown(string title, Action<Form> action) {
            // A Windows Forms timer ticks on whatever message loop the thread is running,
            // including a modal dialog opened meanwhile, so it can reach a window that blocks the
            // caller.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title);
                if (form == null) {
                    return;
                }
                // Disposed before action runs, so a tick inside action's own dialogs cannot hand
                // over the same form twice.
                timer.Dispose();
                // An exception thrown out of a tick would land in the message loop, so it is kept
                // for Rethrow. Closing the form in finally lets the loop end even when action
                // fails.
                try { action(form); } catch (Exception ex) { failure = ex; } finally { form.Close(); }
            };
            timer.Start();
        }

        static Exception failure;

        static void Rethrow() {
            var f = failure;
            // Cleared before throwing, so a failure is reported once and does not reach the next
            // fact.
            failure = null;
            if (f != null) throw f;
        }

        /// <summary>Program.Main; whenLoaded gets the window's control once its check is done, then the window closes.</summary>
        static int RunProgram(Action<SystemInfoControl> whenLoaded, params string[] args) {
            // With null, nothing closes the window, so the run must end by itself, as the /b runs
            // below do.
            if (whenLoaded != null) {
                WhenShown("SystemInfo", form => {
                    var ci = (SystemInfoControl)form.Controls[0];
                    ci.getSummary();
                    whenLoaded(ci);
                });
            }
            // Main is non-public, so it is reached by reflection. Invoke blocks until Main returns
            // and wraps any exception from Main in TargetInvocationException.
            var main = typeof(SystemInfoControl).Assembly.GetType("SystemInfo.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var result = (int)main.Invoke(null, new object[] { args });
            Rethrow();
            return result;
        }

        [Fact]
        public void WindowListsTheMachine() {
            MadeMachine("GP107");
            string text = null;
            var noteVisible = false;
            RunProgram(ci => {
                text = Find<TextBox>(ci, "textBox_systemInfo").Text;
                noteVisible = Find<RichTextBox>(ci, "richTextBox1").Visible;
            });
            Assert.True(noteVisible);
            Assert.DoesNotContain("Summary", text);
            var classes = new[] { "OperatingSystem", "Processor", "DisplayConfiguration", "VideoController", "SoundDevice" };
            // Sorting the names by the position of their header lines must leave them in this
            // order, so the sections appear in the listed order.
            Assert.Equal(classes, classes.OrderBy(c => text.IndexOf(Environment.NewLine + c + Environment.NewLine)).ToArray());
            Assert.Contains("Caption : Made Linux 1", text);
            Assert.Contains("TotalVisibleMemorySize : 16671452", text);
            // Two logical processors of one physical processor make one instance, with no number.
            Assert.Contains("Name : Made CPU" + Environment.NewLine + "Description : x86_64 Family 6 Model 158 Stepping 10", text);
            Assert.DoesNotContain("#0", text);
            Assert.Contains("PelsWidth : ", text);
            // Built from pci.ids: the line "10de  NVIDIA Corporation" gives its text from the
            // sixth character on, and the tab-led 1c82 line gives GP107 from the seventh.
            Assert.Contains("Caption : NVIDIA Corporation GP107", text);
            Assert.Contains("Caption : HDA Intel PCH", text);
        }

        [Fact]
        public void CopyPutsTheTextOnTheClipboard() {
            MadeMachine("GP107");
            RunProgram(ci => {
                Clipboard.Clear();
                Find<Button>(ci, "button_copyClipbord").PerformClick();
                Assert.Equal(Find<TextBox>(ci, "textBox_systemInfo").Text, Clipboard.GetText());
            });
        }

        [Fact]
        public void SaveLogZipsTheTextAndTheProgramsLogs() {
            MadeMachine("GP107");
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            var appPath = Path.GetDirectoryName(Application.ExecutablePath);
            var log = Path.Combine(appPath, "bakineditor_log_test.txt");
            var other = Path.Combine(appPath, "other_log_test.txt");
            File.WriteAllText(log, "log line");
            File.WriteAllText(other, "not a log");
            string text = null;
            try {
                RunProgram(ci => {
                    text = Find<TextBox>(ci, "textBox_systemInfo").Text;
                    // Registered before the click, because PerformClick blocks inside the Save As
                    // dialog's modal loop, and this timer then ticks in that loop.
                    WhenShown("Save As", dialog => {
                        // The dialog is a plain Form, so its file name box, prefilled with
                        // SystemInfo.zip, is found among its controls and given the zip path
                        // before Save is pressed.
                        dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "SystemInfo.zip").Text = zip;
                        dialog.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                    });
                    Find<Button>(ci, "sbButton_savelog").PerformClick();
                });
            } finally {
                File.Delete(log);
                File.Delete(other);
            }
            using (var archive = ZipFile.OpenRead(zip)) {
                Assert.Equal(new[] { "SystemInfo.txt", "bakineditor_log_test.txt" }, archive.Entries.Select(e => e.FullName));
                Assert.Equal(text, new StreamReader(archive.GetEntry("SystemInfo.txt").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void BenchmarkScoresFramesOrMinusOneWithoutTheModel() {
            // The program's folder is this test host's, so its contents folder is made here.
            var contents = Path.Combine(Application.StartupPath, "..", "contents");
            Assert.False(Directory.Exists(contents));
            Assert.Equal(-1, RunProgram(null, "/b"));
            var model = Path.Combine(contents, "templates/3DAssetTutorial/res/model/standard_A/standard_A.fbx");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            File.WriteAllText(model, "");
            try {
                Assert.True(RunProgram(null, "/b") >= 0);
            } finally {
                Directory.Delete(contents, true);
            }
        }

        [Fact]
        public void HostedCheckPutsTheSummaryOnTopAndServesAQueuedCopy() {
            MadeMachine("GP107");
            using (var form = new Form()) {
                var ci = new SystemInfoControl(SystemInfoControl.Mode.FROM_UTILITY);
                form.Controls.Add(ci);
                form.Show();
                var textBox = Find<TextBox>(ci, "textBox_systemInfo");
                Clipboard.Clear();
                // Copy is clicked before any text exists, yet the clipboard must hold the full
                // text once getSummary returns.
                Assert.Equal("", textBox.Text);
                Find<Button>(ci, "button_copyClipbord").PerformClick();
                var summary = ci.getSummary();
                // MemTotal 16671452 kB divided by 1024 is 16280.7, which is shown as 16280 MB.
                Assert.Equal("16280 MB", summary.ram);
                Assert.Equal("Made CPU", summary.cpu);
                Assert.StartsWith(SystemInfoControl.TextSeparator + "\r\nSummary\r\n", textBox.Text);
                Assert.Contains("RAM : 16280 MB", textBox.Text);
                Assert.Contains("OpenGL Version : " + summary.openGL, textBox.Text);
                Assert.False(Find<RichTextBox>(ci, "richTextBox1").Visible);
                Assert.Equal(textBox.Text, Clipboard.GetText());
            }
        }

        [Fact]
        public void HostedCheckAsksToUseTheGeForceThatTheEngineDoesNotRunOn() {
            MadeMachine("GP107 [GeForce GTX 1050 Ti]");
            string message = null;
            using (var form = new Form()) {
                var ci = new SystemInfoControl(SystemInfoControl.Mode.INITIAL_CHECK);
                form.Controls.Add(ci);
                // No loop runs in this fact, so the timer ticks in the message box's own modal
                // loop during getSummary. The text is read from the box's private msgbox_text
                // field.
                WhenShown("GPU", box => {
                    message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                });
                form.Show();
                ci.getSummary();
                Rethrow();
            }
            Assert.Contains("NVIDIA Corporation GP107 [GeForce GTX 1050 Ti]", message);
        }

        [Fact]
        public void UsbDrivesAreListedBySerial() {
            MadeMachine("GP107");
            // Of the two whole disks, only the usb one is listed, by the serial in its by-id name
            // without the -0:0 suffix.
            Assert.Equal(new[] { "SERIAL123" }, SystemInfoControl.GetUSBInterfaceInfoList().Select(u => u.ToString()));
        }

        [Fact]
        public void SummaryGivesRamInMegabytesOnce() {
            var ci = new SystemInfoControl(SystemInfoControl.Mode.STANDALONE);
            var summary = new SystemInfoControl.SpecSummary { ram = "16671452" };
            // Asserted twice on one summary because a converted value stored back into it would
            // turn into 15 MB on the second call.
            Assert.Contains("RAM : 16280 MB\r\n", ci.CreateSummary(summary));
            Assert.Contains("RAM : 16280 MB\r\n", ci.CreateSummary(summary));
            Assert.Contains("RAM : Unknown\r\n", ci.CreateSummary(new SystemInfoControl.SpecSummary()));
        }
    }
}
