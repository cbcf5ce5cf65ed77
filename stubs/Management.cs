// Stand-in for System.Management (WMI), which throws NotImplementedException under Mono. It
// answers the queries PrinterManager sends from the machine file (see MachineFile.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        // SELECT * FROM <class> [WHERE <property> = '<literal>'], the literal with WQL's \\ and \'.
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        /// <summary>root\CIMV2 is the only namespace the machine file holds.</summary>
        public ManagementObjectSearcher(string scope, string query) : this(query)
        {
        }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(_query);
            if (!match.Success)
                throw new ArgumentException("不支持的 WQL 查询: " + _query);

            string className = match.Groups[1].Value;
            string property = match.Groups[2].Value;
            string literal = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");

            return new ManagementObjectCollection(MachineFile.Read().Where(o =>
                o.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase) &&
                (property.Length == 0 ||
                 string.Equals(o[property]?.ToString(), literal, StringComparison.OrdinalIgnoreCase))).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, List<string>> _properties =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly int _headerLine;

        internal ManagementObject(string className, int headerLine)
        {
            ClassName = className;
            _headerLine = headerLine;
        }

        internal string ClassName { get; }

        internal void Add(string property, string value)
        {
            if (!_properties.TryGetValue(property, out var values))
                _properties[property] = values = new List<string>();
            values.Add(value);
        }

        /// <summary>
        /// Typed as WMI types what the program reads: HardwareID a string[], WorkOffline a bool,
        /// the rest strings. A property the instance lacks is null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out var values)) return null;
                if (propertyName.Equals("HardwareID", StringComparison.OrdinalIgnoreCase)) return values.ToArray();
                if (propertyName.Equals("WorkOffline", StringComparison.OrdinalIgnoreCase)) return bool.Parse(values[0]);
                return values[0];
            }
        }

        private static readonly string[] StartModes = { "Boot", "System", "Automatic", "Manual", "Disabled" };

        /// <summary>
        /// Win32_Service.ChangeStartMode: 0 is WMI's success, 21 an invalid parameter. StartMode
        /// reads "Auto" for "Automatic".
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (!ClassName.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) ||
                methodName != "ChangeStartMode")
                throw new InvalidOperationException($"{ClassName} 没有方法 {methodName}");

            string mode = StartModes.FirstOrDefault(m => m.Equals(args[0]?.ToString(), StringComparison.OrdinalIgnoreCase));
            if (mode == null) return 21u;
            Put("StartMode", mode == "Automatic" ? "Auto" : mode);
            return 0u;
        }

        /// <summary>Writes a property back to the machine file.</summary>
        internal void Put(string property, string value)
        {
            MachineFile.Write(_headerLine, property, value);
            _properties[property] = new List<string> { value };
        }

        public void Dispose()
        {
        }
    }
}
