// A small working replacement for WMI (System.Management), which Mono does not implement. It reads
// the Linux machine it runs on, under the root folder that SYSTEMINFO_WMI_ROOT names (default "/").
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace System.Management {
    public class ManagementException : Exception {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject {
        public List<PropertyData> Properties { get; } = new List<PropertyData>();
        /// <summary>
        /// A property the object lacks gives null here, whereas System.Management throws a
        /// ManagementException.
        /// </summary>
        public object this[string name] => Properties.Find(p => p.Name == name)?.Value;
    }

    public class ManagementObject : ManagementBaseObject {
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable {
        public void Dispose() { }
    }

    public class ManagementClass : IDisposable {
        private readonly string className;
        public ManagementClass(string path) { className = path; }
        public ManagementObjectCollection GetInstances() { return Machine.Read(className); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable {
        private readonly string query;
        /// <summary>
        /// The scope is ignored and every query reads the local machine, whereas System.Management
        /// connects to the scope it is given.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) { this.query = query; }

        /// <summary>Applies the query's class and its one WHERE Property LIKE 'pattern', if any.</summary>
        public ManagementObjectCollection Get() {
            var m = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'([^']*)')?", RegexOptions.IgnoreCase);
            var result = Machine.Read(m.Groups[1].Value);
            if (m.Groups[2].Success) {
                // Only % is a wildcard here, so WQL's _ and bracket ranges match literally, and a
                // WHERE clause of any other form is dropped, which returns every instance of the
                // class.
                var pattern = "^" + string.Join(".*", m.Groups[3].Value.Split('%').Select(Regex.Escape)) + "$";
                result.RemoveAll(o => !Regex.IsMatch(Convert.ToString(o[m.Groups[2].Value]), pattern, RegexOptions.IgnoreCase));
            }
            return result;
        }

        public void Dispose() { }
    }

    static class Machine {
        static string PathOf(string file) {
            return Path.Combine(Environment.GetEnvironmentVariable("SYSTEMINFO_WMI_ROOT") ?? "/", file);
        }

        static string[] Lines(string file) {
            return File.Exists(PathOf(file)) ? File.ReadAllLines(PathOf(file)) : new string[0];
        }

        static IEnumerable<string> Entries(string dir) {
            return Directory.Exists(PathOf(dir)) ? Directory.GetFileSystemEntries(PathOf(dir)).OrderBy(e => e) : Enumerable.Empty<string>();
        }

        /// <summary>The value of the first "key: value" or "key=value" line, unquoted.</summary>
        static string Field(IEnumerable<string> lines, string key, char separator) {
            return lines.Where(l => l.Split(separator)[0].Trim() == key)
                .Select(l => l.Substring(l.IndexOf(separator) + 1).Trim().Trim('"')).FirstOrDefault();
        }

        static ManagementObject Make(params object[] namesAndValues) {
            var mo = new ManagementObject();
            for (var i = 0; i < namesAndValues.Length; i += 2) {
                mo.Properties.Add(new PropertyData { Name = (string)namesAndValues[i], Value = namesAndValues[i + 1] });
            }
            return mo;
        }

        /// <summary>Vendor and device names from the pci.ids database, else their ids.</summary>
        static string PciName(List<string> ids, string vendor, string device) {
            var v = ids.FindIndex(l => l.StartsWith(vendor + "  "));
            if (v < 0) {
                return vendor + ":" + device;
            }
            var d = ids.Skip(v + 1).TakeWhile(l => l.StartsWith("\t")).FirstOrDefault(l => l.StartsWith("\t" + device + "  "));
            return ids[v].Substring(6) + " " + (d == null ? device : d.Substring(7));
        }

        internal static ManagementObjectCollection Read(string className) {
            var result = new ManagementObjectCollection();
            switch (className) {
                case "Win32_OperatingSystem":
                    // Values are strings, or ints for the display figures, whereas WMI gives typed
                    // numbers such as a UInt64 for TotalVisibleMemorySize, and a missing file
                    // gives null here instead of a value.
                    result.Add(Make("Caption", Field(Lines("etc/os-release"), "PRETTY_NAME", '='),
                        "Version", Lines("proc/sys/kernel/osrelease").FirstOrDefault(),
                        "TotalVisibleMemorySize", Field(Lines("proc/meminfo"), "MemTotal", ':')?.Split(' ')[0]));
                    break;
                case "Win32_Processor":
                    // One instance per physical processor, as WMI gives them.
                    var arch = Lines("proc/sys/kernel/arch").FirstOrDefault();
                    var blocks = string.Join("\n", Lines("proc/cpuinfo")).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var cpu in blocks.Select(b => b.Split('\n')).GroupBy(b => Field(b, "physical id", ':')).Select(g => g.First())) {
                        result.Add(Make("Name", Field(cpu, "model name", ':'), "Description",
                            $"{arch} Family {Field(cpu, "cpu family", ':')} Model {Field(cpu, "model", ':')} Stepping {Field(cpu, "stepping", ':')}"));
                    }
                    break;
                case "Win32_DisplayConfiguration":
                    var screen = Screen.PrimaryScreen;
                    result.Add(Make("PelsWidth", screen.Bounds.Width, "PelsHeight", screen.Bounds.Height, "BitsPerPel", screen.BitsPerPixel));
                    break;
                case "Win32_VideoController":
                    var ids = Lines("usr/share/misc/pci.ids").Concat(Lines("usr/share/hwdata/pci.ids")).ToList();
                    foreach (var dev in Entries("sys/bus/pci/devices").Where(d => File.ReadAllText(Path.Combine(d, "class")).StartsWith("0x03"))) {
                        var vendor = File.ReadAllText(Path.Combine(dev, "vendor")).Trim().Substring(2);
                        var device = File.ReadAllText(Path.Combine(dev, "device")).Trim().Substring(2);
                        result.Add(Make("Caption", PciName(ids, vendor, device)));
                    }
                    break;
                case "Win32_SoundDevice":
                    foreach (var m in Lines("proc/asound/cards").Select(l => Regex.Match(l, @"^\s*\d+ \[.*\]: .* - (.*)$")).Where(m => m.Success)) {
                        result.Add(Make("Caption", m.Groups[1].Value));
                    }
                    break;
                case "Win32_DiskDrive":
                    // Whole disks named bus-Vendor_Product_Serial, as udev names them; partitions and
                    // aliases without such a name are left out.
                    foreach (var name in Entries("dev/disk/by-id").Select(Path.GetFileName)) {
                        var m = Regex.Match(name, @"^([a-z]+)-([^_]+)_(?:(.*)_)?([^_]+?)(?:-\d+:\d+)?$");
                        if (!m.Success || name.Contains("-part")) {
                            continue;
                        }
                        var bus = m.Groups[1].Value.ToUpper();
                        result.Add(Make("Caption", (m.Groups[2].Value + " " + m.Groups[3].Value).Replace('_', ' ').Trim(),
                            "InterfaceType", bus,
                            "PNPDeviceID", $"{(bus == "USB" ? "USBSTOR" : "SCSI")}\\DISK&VEN_{m.Groups[2].Value.ToUpper()}&PROD_{m.Groups[3].Value.ToUpper()}\\{m.Groups[4].Value}&0"));
                    }
                    break;
                default:
                    throw new ManagementException("Not found: " + className);
            }
            return result;
        }
    }
}
