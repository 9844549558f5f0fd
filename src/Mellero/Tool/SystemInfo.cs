/*
 * A user control that collects OS and hardware details through WMI, shows them as text and builds
 * a short summary of OS, CPU, RAM and GPU. On Load it initializes the engine platform and calls
 * doCheck, which awaits GetSystemInfo. That method queries one WMI class at a time on the thread
 * pool, fills a new SpecSummary and asks the engine for the GPU name. Outside STANDALONE mode,
 * doCheck also adds the OpenGL version, puts the summary first, performs any queued clipboard copy
 * and may warn that a Radeon or GeForce is present but unused. The text can be copied, or saved in
 * a zip together with log files.
 */
using SBControl;
using SharpKmy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Management;

namespace Mellero.Tool {

    public class SystemInfo : SBUserControl {

        public enum Mode{
            INITIAL_CHECK,
            STANDALONE,
            FROM_UTILITY
        }

        /// <summary>
        /// Set in the constructor. Only STANDALONE shows the rich text box and takes the shorter
        /// doCheck path.
        /// </summary>
        private Mode mode;

        private const String UNKNOWN_STR = "Unknown";

        /// <summary>
        /// Each field starts as UNKNOWN_STR and keeps it when WMI or the engine supplies no value.
        /// ram holds kilobytes until CreateSummary turns it into megabytes.
        /// </summary>
        public class SpecSummary {
            public String os = UNKNOWN_STR;
            public String ram = UNKNOWN_STR;
            public String cpu = UNKNOWN_STR;
            public String gpu = UNKNOWN_STR;
            public String cpuFamily = UNKNOWN_STR;
            public String openGL = UNKNOWN_STR;
            public List<String> foundGpu = new List<string>();
            public int score = -1;
        }

        /// <summary>
        /// Replaced as a whole by each GetSystemInfo run, and null until the first run finishes.
        /// </summary>
        public SpecSummary summary;

        /// <summary>
        /// Set once getOpenGLVersion or getGpuName has called into the engine.
        /// </summary>
        public bool kmyInited = false;

        public const string TextSeparator = "--------------------------------------------------";
        /// <summary>
        /// Set at the end of doCheck. It blocks later checks and ends getSummary's wait loop.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Set when the copy button is pressed before any text exists. The non-STANDALONE path of
        /// doCheck then does the copy once the text is filled.
        /// </summary>
        bool copyToClipboardQueued = false;

        private IContainer components = null;
        private SBTextBox textBox_systemInfo;
        private SBButton button_copyClipbord;
        private ToolTip toolTip1;
        private RichTextBox richTextBox1;
        private Panel panel1;
        private SBButton sbButton_savelog;
        private SaveFileDialog saveFileDialog1;

        public SystemInfo(Mode mode) {
            InitializeComponent();
            this.mode = mode;
            if(mode != Mode.STANDALONE) {
                this.richTextBox1.Visible = false;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. When started from the UI thread, the
        /// awaits resume there, which lets the loops update the text box directly. GetSystemInfo
        /// sets summary before CreateSummary reads it.
        /// </summary>
        public async void doCheck() {
            if (loaded) {
                return;
            }

            if(mode == Mode.STANDALONE) {
                this.textBox_systemInfo.Text = "";
                foreach (String line in (await GetSystemInfo())) {
                    this.textBox_systemInfo.Text += line + Environment.NewLine;
                }
                this.CreateSummary(this.summary);
                this.loaded = true;
                return;
            }

            this.textBox_systemInfo.Text = "";
            foreach (String line in (await GetSystemInfo())) {
                this.textBox_systemInfo.Text += line + Environment.NewLine;
            }
            this.getOpenGLVersion();
            // Puts the summary block in front of the WMI listing and the OpenGL line that was just
            // appended.
            this.textBox_systemInfo.Text = CreateSummary(summary) + "\n" + this.textBox_systemInfo.Text;
            if (copyToClipboardQueued) {
                Clipboard.SetText(this.textBox_systemInfo.Text);
                copyToClipboardQueued = false;
            }
            this.loaded = true;
            this.ShowUseGpuAlert();
        }

        /// <summary>
        /// Engine platform setup comes before doCheck, whose GPU name and OpenGL version queries go
        /// to the engine.
        /// </summary>
        private void SystemInfo_Load(object sender, EventArgs e) {
            Entry.platformInitialize();
            doCheck();
        }

        private void ShowUseGpuAlert() {
            // The rule of GetSystemInfo: a Radeon or GeForce found by WMI that the engine does not run on.
            if (summary.foundGpu.Count > 0 && summary.gpu.IndexOf("Radeon") < 0 && summary.gpu.IndexOf("GeForce") < 0) {
                MessageBox.Show(string.Format("This PC has {0}, but the program runs on {1}.\r\nPlease have the program run on {0}, for example in the graphics driver's settings.",
                    String.Join(", ", summary.foundGpu), summary.gpu), "GPU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Blocks the caller, pumping window messages with DoEvents, until doCheck sets loaded. The
        /// pumping lets the async check finish on the same thread.
        /// </summary>
        public SpecSummary getSummary() {
            while (!loaded) {
                Application.DoEvents();
            }
            return summary;
        }

        /// <summary>
        /// Turns ram into megabytes in place, but only when it parses as an integer. For example,
        /// "16777216" becomes "16384 MB". "Unknown", or a value that already ends in " MB", fails
        /// TryParse and is left as it is.
        /// </summary>
        public String CreateSummary(SpecSummary summary) {
            int ramVal;
            var result=Int32.TryParse(summary.ram, out ramVal);
            ramVal = ramVal / 1024; //to MB
            if (result) {
                summary.ram = ramVal.ToString() + " MB";
            }
            return TextSeparator + "\r\n" +
                "Summary\r\n" + TextSeparator + "\r\n" +
                "OS : " + summary.os + "\r\n" +
                "CPU : " + summary.cpu + "\r\n" +
                "RAM : " + summary.ram + "\r\n" +
                "GPU : " + summary.gpu + "\r\n"
                ;
        }

        /// <summary>
        /// Queries each Win32_ class in turn with one awaited Task.Run at a time, so infos is never
        /// written from two threads at once. Each class gets a header between separator lines. A
        /// COM or WMI failure adds one message line, and the loop moves on to the next class.
        /// </summary>
        public async Task<IEnumerable<string>> GetSystemInfo() {
            var types = new string[] {
            "OperatingSystem",
            "Processor",
            "DisplayConfiguration",
            "VideoController",
            "SoundDevice"
        };
            var infos = new List<String>();
            var result = new SpecSummary();
            result.foundGpu.Clear();
            foreach (var type in types) {
                infos.Add(TextSeparator);
                infos.Add(type);
                infos.Add(TextSeparator);
                await Task.Run(() => {
                    try {
                        using var mc = new ManagementClass(string.Format("Win32_{0}", type));
                        if (mc != null) {
                            using var moc = mc.GetInstances();
                            var cnt = 0;
                            foreach (var mo in moc) {
                                // Instances are numbered "#0", "#1" and so on only when the class
                                // returned more than one.
                                if (moc.Count > 1) {
                                    infos.Add(string.Format("#{0}", cnt));
                                    ++cnt;
                                }
                                foreach (var prop in mo.Properties) {
                                    infos.Add(string.Format("{0} : {1}", prop.Name, prop.Value));
                                    // The index checks tie each field to its class: types[0] is
                                    // OperatingSystem, types[1] is Processor and types[3] is
                                    // VideoController.
                                    if (type == types[0] && prop.Name == "Caption") {
                                        //OSバージョン
                                        result.os = prop.Value.ToString();
                                    }
                                    if (type == types[0] && prop.Name == "TotalVisibleMemorySize") {
                                        //RAM
                                        result.ram = prop.Value.ToString();
                                    }
                                    if (type == types[1] && prop.Name == "Name") {
                                        //CPU名
                                        result.cpu = prop.Value.ToString();
                                    }
                                    if (type == types[1] && prop.Name == "Description") {
                                        //CPU FAMILY
                                        result.cpuFamily = prop.Value.ToString();
                                    }
                                    if (type == types[3] && prop.Name == "Caption") {
                                        var s = prop.Value.ToString();
                                        // Only adapters whose caption mentions Radeon or GeForce
                                        // are kept. ShowUseGpuAlert compares them with the GPU
                                        // that the engine reports.
                                        if (s.IndexOf("Radeon") >= 0 || s.IndexOf("GeForce") >= 0) {
                                            result.foundGpu.Add(prop.Value.ToString());
                                        }
                                    }
                                }
                                infos.Add(TextSeparator);
                                infos.Add("");
                            }
                        }
                    } catch (System.Runtime.InteropServices.COMException) {
                        infos.Add("Error has occured.");
                    } catch (ManagementException) {
                        infos.Add("Please repair WMI Repository to obtain system infomation.");
                    }
                });
            }

            // The new summary replaces the field only after every class has been read. The GPU
            // name comes from the engine, not from WMI.
            summary = result;
            summary.gpu = this.getGpuName();

            return infos;
        }


        private void button_ok_Click(object sender, EventArgs e) {
        }

        /// <summary>
        /// With no text yet, the copy is left to doCheck rather than copying nothing.
        /// </summary>
        private void button_copyClipbord_Click(object sender, EventArgs e) {
            if (String.IsNullOrEmpty(this.textBox_systemInfo.Text)) {
                copyToClipboardQueued = true;
                return;
            }
            Clipboard.SetText(this.textBox_systemInfo.Text);
        }

        /// <summary>
        /// Stores the engine's OpenGL version in summary and appends it to the text. Because
        /// summary must already exist, this runs after GetSystemInfo.
        /// </summary>
        unsafe private void getOpenGLVersion() {
            this.summary.openGL = new string(Entry.getOpenGLVersion());
            this.textBox_systemInfo.Text += "\nOpenGL Version : " + this.summary.openGL;
            this.kmyInited = true;
        }

        /// <summary>
        /// Builds a managed string from the engine's GPU name pointer and marks the engine as used.
        /// </summary>
        unsafe private String getGpuName() {
            var s = new string(Entry.getGpuName());
            this.kmyInited = true;
            return s;
        }

        private void richTextBox1_LinkClicked(object sender, LinkClickedEventArgs e) {
            Process.Start(e.LinkText);
        }

        /// <summary>
        /// Returns the list of USB interfaces available on the system.
        /// </summary>
        /// <returns>
        /// A list of USBInterfaceInfo objects representing all the available USB
        /// interfaces on the system.
        /// </returns>
        public static List<USBInterfaceInfo> GetUSBInterfaceInfoList() {
            // Runs a WMI query for disk drives whose InterfaceType contains USB and wraps each
            // result. A ManagementException is shown in a message box, and the list gathered so
            // far, which may be empty, is returned.
            List<USBInterfaceInfo> usbList = new List<USBInterfaceInfo>();

            try {
                // Query the operating system using WMI //
                using ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_DiskDrive WHERE InterfaceType LIKE '%USB%'");


                usbList.Clear();

                // Add the resulting list of USB devices //
                using ManagementObjectCollection drives = searcher.Get();
                foreach (ManagementObject drive in drives) {
                    usbList.Add(new USBInterfaceInfo(drive));
                }
            } catch (ManagementException err) {
                MessageBox.Show("An error occurred while querying for WMI data: " + err.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return usbList;
        }

        /// <summary>
        /// Writes the current text as SystemInfo.txt into a new zip and adds each log file matching
        /// the pattern in the executable's folder. Any file that raises IOException, such as one
        /// held open elsewhere, is skipped. The zip is closed before Explorer opens with it
        /// selected.
        /// </summary>
        private void sbButton_savelog_Click(object sender, EventArgs e) {
            if(this.saveFileDialog1.ShowDialog() == DialogResult.OK) {
                using (var outFs = new FileStream(this.saveFileDialog1.FileName, FileMode.Create)) {
                    using (var zip = new ZipArchive(outFs, ZipArchiveMode.Create)) {
                        using (var sw = new StreamWriter(zip.CreateEntry("SystemInfo.txt").Open())) {
                            sw.Write(this.textBox_systemInfo.Text);
                        }
                        var appPath = Path.GetDirectoryName(Application.ExecutablePath);
                        var logFiles = Directory.GetFiles(appPath, "bakineditor_log_*.txt");
                        foreach (string path in logFiles) {
                            try {
                                zip.CreateEntryFromFile(path, Path.GetFileName(path));
                            } catch(IOException) { }
                        }
                    }
                }
                Process.Start("explorer", $"/select,\"{saveFileDialog1.FileName}\"");
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: builds the controls, applies sizes and texts from resources, and wires
        /// the button Click, link and Load handlers.
        /// </summary>
        private void InitializeComponent() {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SystemInfo));
            this.textBox_systemInfo = new SBTextBox();
            this.button_copyClipbord = new SBButton();
            this.toolTip1 = new ToolTip(this.components);
            this.sbButton_savelog = new SBButton();
            this.richTextBox1 = new RichTextBox();
            this.panel1 = new Panel();
            this.saveFileDialog1 = new SaveFileDialog();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)(this.textBox_systemInfo)).BeginInit();
            ((ISupportInitialize)(this.button_copyClipbord)).BeginInit();
            ((ISupportInitialize)(this.sbButton_savelog)).BeginInit();
            this.SuspendLayout();
            // 
            // textBox_systemInfo
            // 
            this.textBox_systemInfo.BackColor = System.Drawing.SystemColors.Window;
            this.textBox_systemInfo.ClearIcon = null;
            resources.ApplyResources(this.textBox_systemInfo, "textBox_systemInfo");
            this.textBox_systemInfo.Name = "textBox_systemInfo";
            this.textBox_systemInfo.PlaceholderIcon = null;
            this.textBox_systemInfo.PlaceholderText = null;
            this.textBox_systemInfo.ReadOnly = true;
            this.toolTip1.SetToolTip(this.textBox_systemInfo, resources.GetString("textBox_systemInfo.ToolTip"));
            // 
            // button_copyClipbord
            // 
            resources.ApplyResources(this.button_copyClipbord, "button_copyClipbord");
            this.button_copyClipbord.Name = "button_copyClipbord";
            this.toolTip1.SetToolTip(this.button_copyClipbord, resources.GetString("button_copyClipbord.ToolTip"));
            this.button_copyClipbord.UseVisualStyleBackColor = true;
            this.button_copyClipbord.Click += new EventHandler(this.button_copyClipbord_Click);
            // 
            // sbButton_savelog
            // 
            resources.ApplyResources(this.sbButton_savelog, "sbButton_savelog");
            this.sbButton_savelog.Name = "sbButton_savelog";
            this.toolTip1.SetToolTip(this.sbButton_savelog, resources.GetString("sbButton_savelog.ToolTip"));
            this.sbButton_savelog.UseVisualStyleBackColor = true;
            this.sbButton_savelog.Click += new EventHandler(this.sbButton_savelog_Click);
            // 
            // richTextBox1
            // 
            this.richTextBox1.BorderStyle = BorderStyle.None;
            resources.ApplyResources(this.richTextBox1, "richTextBox1");
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.LinkClicked += new LinkClickedEventHandler(this.richTextBox1_LinkClicked);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Controls.Add(this.textBox_systemInfo);
            this.panel1.Controls.Add(this.richTextBox1);
            this.panel1.Name = "panel1";
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "zip";
            this.saveFileDialog1.FileName = "SystemInfo.zip";
            resources.ApplyResources(this.saveFileDialog1, "saveFileDialog1");
            // 
            // SystemInfo
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.sbButton_savelog);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.button_copyClipbord);
            resources.ApplyResources(this, "$this");
            this.Name = "SystemInfo";
            this.Load += new EventHandler(this.SystemInfo_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize)(this.textBox_systemInfo)).EndInit();
            ((ISupportInitialize)(this.button_copyClipbord)).EndInit();
            ((ISupportInitialize)(this.sbButton_savelog)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Describes a USB interface on the system.
        /// </summary>
        public class USBInterfaceInfo {
            /// <summary>
            /// WMI object for one USB disk drive, set once by the constructor.
            /// </summary>
            private ManagementObject drive;
            public ManagementObject ManagementObject {
                get { return drive; }
                private set { drive = value; }
            }

            /// <summary>
            /// USBInterfaceInfo object constructor.
            /// </summary>
            /// <param name="inManagementObject">
            /// The ManagementObject used to populate this object.
            /// </param>
            public USBInterfaceInfo(ManagementObject inManagementObject) {
                ManagementObject = inManagementObject;
            }

            /// <summary>
            /// String representation of the object.
            /// </summary>
            /// <returns>
            /// The PNP device ID of the USB interface.
            /// </returns>
            public override string ToString() {
                if (ManagementObject == null) {
                    return "(Unknown)";
                }
                string str = ManagementObject["PNPDeviceID"] as string;
                int amper = str.LastIndexOf('&');
                int slash = str.LastIndexOf('\\');
                // Returns the part of PNPDeviceID between the last backslash and the last
                // ampersand. For "USBSTOR\DISK&VEN_X\ABC123&0", slash and amper bracket "ABC123".
                return str.Substring(slash + 1, amper - 1 - slash);
            }
        }
    }
}
