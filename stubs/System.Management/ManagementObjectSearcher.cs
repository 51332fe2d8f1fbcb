/*
 * Stands in for WMI on machines that lack it (Linux under Mono). It answers "SELECT * FROM <class>"
 * for the classes WindowsFormsApp2 asks for, with instances read from this machine's /proc and /sys
 * when the query runs. A property the machine doesn't report is an empty string.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// The scope is ignored here, whereas the real class runs the query against that namespace
        /// or machine.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            // Only the text after FROM is used, so a WHERE clause becomes part of the class name
            // and matches no case. A class that matches no case gives an empty collection, where
            // WMI throws for an invalid class.
            string wmiClass = queryString.Substring(queryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
            var result = new ManagementObjectCollection();
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_processor":
                    foreach (string name in Field(Read("/proc/cpuinfo"), "model name").Distinct())
                        result.Add(new ManagementObject { ["Name"] = name });
                    break;
                case "win32_videocontroller":
                    if (Directory.Exists("/sys/class/drm"))
                        foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*").Where(c => !Path.GetFileName(c).Contains('-')).OrderBy(c => c))
                            result.Add(new ManagementObject { ["Name"] = Field(Read(card + "/device/uevent"), "DRIVER", '=').FirstOrDefault() ?? "" });
                    break;
                case "win32_baseboard":
                    result.Add(new ManagementObject { ["SerialNumber"] = Read("/sys/class/dmi/id/board_serial") });
                    break;
                case "win32_computersystem":
                    result.Add(new ManagementObject { ["Name"] = Environment.MachineName, ["Model"] = Read("/sys/class/dmi/id/product_name"), ["UserName"] = Environment.UserName });
                    break;
                case "win32_operatingsystem":
                    result.Add(new ManagementObject { ["TotalVisibleMemorySize"] = Field(Read("/proc/meminfo"), "MemTotal").First().Split(' ')[0] });
                    break;
                case "win32_diskdrive":
                    foreach (string disk in Directory.GetDirectories("/sys/block").OrderBy(d => d))
                    {
                        string name = Path.GetFileName(disk);
                        long sectors = long.Parse(Read(disk + "/size"));
                        if (sectors == 0 || name.StartsWith("loop") || name.StartsWith("ram") || name.StartsWith("zram"))
                            continue;
                        string serial = Read(disk + "/device/serial");
                        result.Add(new ManagementObject { ["Model"] = Read(disk + "/device/model"), ["SerialNumber"] = serial != "" ? serial : Read(disk + "/serial"), ["Size"] = (sectors * 512).ToString() });
                    }
                    break;
            }
            return result;
        }

        // The trimmed content of a file, or "" where the machine has no such file or won't let it be read.
        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "";
            }
        }

        // The values of every "key<separator>value" line of a text such as /proc/cpuinfo.
        private static IEnumerable<string> Field(string text, string key, char separator = ':')
        {
            return from line in text.Split('\n')
                   let at = line.IndexOf(separator)
                   where at > 0 && line.Substring(0, at).Trim() == key
                   select line.Substring(at + 1).Trim();
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property never set reads as an empty string. The real indexer throws a
            // ManagementException for an unknown property name.
            get { return properties.TryGetValue(propertyName, out object value) ? value : ""; }
            set { properties[propertyName] = value; }
        }
    }
}
