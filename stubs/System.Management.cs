// Stand-in for System.Management (WMI) under Mono, compiled into the program in place of the framework's
// assembly: Windows' WMI service is not on these machines and Mono's System.Management only throws. It answers
// "SELECT * FROM <class>" and "SELECT <name>, ... FROM <class>" for the classes of the system information page's
// predefined queries, from this machine's /proc and /sys files and the .NET drive and network APIs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WQL query.
    /// </summary>
    public class WqlObjectQuery
    {
        internal string queryString;

        /// <summary>
        /// Creates a query from its text.
        /// </summary>
        /// <param name="queryString">The WQL text</param>
        public WqlObjectQuery(string queryString)
        {
            this.queryString = queryString;
        }
    }

    /// <summary>
    /// Runs a WQL query against this machine.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private WqlObjectQuery query;

        /// <summary>
        /// Creates a searcher for the query.
        /// </summary>
        /// <param name="query">The query to run</param>
        public ManagementObjectSearcher(WqlObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Runs the query.
        /// </summary>
        /// <returns>An object for each item of the class that this machine has</returns>
        /// <exception cref="System.Exception">"Invalid query" or "Invalid class"</exception>
        public IEnumerable<ManagementObject> Get()
        {
            Match match = Regex.Match(query.queryString, @"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new Exception("Invalid query");

            string className = match.Groups[2].Value;
            List<List<PropertyData>> objects;
            switch (className.ToLower())
            {
                case "win32_processor":
                    objects = ReadKeyValueText("/proc/cpuinfo").Where(o => o[0].Name == "processor").ToList();
                    break;
                case "win32_physicalmemory":
                    objects = ReadKeyValueText("/proc/meminfo");
                    break;
                case "win32_logicaldisk":
                    objects = new List<List<PropertyData>>();
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                        try
                        {
                            objects.Add(Properties("Name", drive.Name, "FileSystem", drive.DriveFormat, "Size", drive.TotalSize, "FreeSpace", drive.AvailableFreeSpace));
                        }
                        catch
                        {
                            // Drive not ready
                        }
                    break;
                case "win32_networkadapter":
                    objects = new List<List<PropertyData>>();
                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                        objects.Add(Properties("Name", adapter.Name, "Description", adapter.Description, "MACAddress", adapter.GetPhysicalAddress().ToString(),
                            "Speed", adapter.Speed, "Status", adapter.OperationalStatus));
                    break;
                case "win32_bios":
                    objects = ReadFolders("/sys/class/dmi", "id", "bios_*");
                    break;
                case "win32_videocontroller":
                    objects = ReadFolders("/sys/class/drm", "card?", "*");
                    break;
                default:
                    throw new Exception("Invalid class");
            }

            string[] names = match.Groups[1].Value == "*" ? null : match.Groups[1].Value.Split(',').Select(n => n.Trim()).ToArray();
            return objects.Select(o => new ManagementObject(className, o,
                names == null ? o : o.Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())).ToList();
        }

        /// <summary>
        /// Reads "key : value" lines, an object per block of lines; none where the file is missing.
        /// </summary>
        private static List<List<PropertyData>> ReadKeyValueText(string path)
        {
            List<List<PropertyData>> objects = new List<List<PropertyData>>();
            if (!File.Exists(path))
                return objects;

            objects.Add(new List<PropertyData>());
            foreach (string line in File.ReadAllLines(path))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    objects[objects.Count - 1].Add(new PropertyData(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                else if (line.Trim().Length == 0 && objects[objects.Count - 1].Count > 0)
                    objects.Add(new List<PropertyData>());
            }
            return objects.Where(o => o.Count > 0).ToList();
        }

        /// <summary>
        /// Reads an object per folder below parent that matches folderPattern, its files that match filePattern as properties.
        /// </summary>
        private static List<List<PropertyData>> ReadFolders(string parent, string folderPattern, string filePattern)
        {
            List<List<PropertyData>> objects = new List<List<PropertyData>>();
            if (!Directory.Exists(parent))
                return objects;

            foreach (string folder in Directory.GetDirectories(parent, folderPattern).OrderBy(f => f))
            {
                List<PropertyData> properties = Properties("Name", Path.GetFileName(folder));
                foreach (string file in Directory.GetFiles(folder, filePattern).OrderBy(f => f))
                    try
                    {
                        properties.Add(new PropertyData(Path.GetFileName(file), File.ReadAllText(file).Trim()));
                    }
                    catch
                    {
                        // Not readable
                    }
                objects.Add(properties);
            }
            return objects;
        }

        private static List<PropertyData> Properties(params object[] namesAndValues)
        {
            List<PropertyData> properties = new List<PropertyData>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                properties.Add(new PropertyData((string)namesAndValues[i], namesAndValues[i + 1]));
            return properties;
        }
    }

    /// <summary>
    /// An object that a query found.
    /// </summary>
    public class ManagementObject
    {
        private string path;
        private List<PropertyData> properties;

        internal ManagementObject(string className, List<PropertyData> allProperties, List<PropertyData> properties)
        {
            path = "\\\\" + Environment.MachineName + "\\root\\cimv2:" + className + "." + allProperties[0].Name + "=\"" + allProperties[0].Value + "\"";
            this.properties = properties;
        }

        /// <summary>
        /// The selected properties.
        /// </summary>
        public IEnumerable<PropertyData> Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// The object's path: \\host\root\cimv2:class.key="value".
        /// </summary>
        public override string ToString()
        {
            return path;
        }
    }

    /// <summary>
    /// A property of an object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The property's name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The property's value.
        /// </summary>
        public object Value { get; private set; }
    }
}
