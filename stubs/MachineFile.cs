// Stand-in for the machine that Windows' WMI and service control manager describe: a plain-text
// file named by PRINTERMANAGER_WMI, a "[ClassName]" line per instance followed by its
// "Property=value" lines (a property given on several lines is an array). Lines starting with '#'
// are comments. A missing file is a machine with nothing on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace WindowsHost
{
    internal static class MachineFile
    {
        public const string Variable = "PRINTERMANAGER_WMI";

        private static string FilePath => Environment.GetEnvironmentVariable(Variable);

        public static List<ManagementObject> Read()
        {
            var instances = new List<ManagementObject>();
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath)) return instances;

            string[] lines = File.ReadAllLines(FilePath);
            ManagementObject current = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new ManagementObject(line.Substring(1, line.Length - 2).Trim(), i);
                    instances.Add(current);
                }
                else if (current != null && !line.StartsWith("#") && eq > 0)
                {
                    current.Add(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                }
            }
            return instances;
        }

        /// <summary>
        /// Sets one property of the instance whose "[ClassName]" line is headerLine, replacing its
        /// line or adding one under the header.
        /// </summary>
        public static void Write(int headerLine, string property, string value)
        {
            var lines = File.ReadAllLines(FilePath).ToList();
            string newLine = property + "=" + value;
            int i = headerLine + 1;
            while (i < lines.Count && !lines[i].Trim().StartsWith("[") &&
                   !lines[i].Split('=')[0].Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
                i++;

            if (i < lines.Count && !lines[i].Trim().StartsWith("["))
                lines[i] = newLine;
            else
                lines.Insert(headerLine + 1, newLine);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
