// Stand-in for WMI and Hyper-V: the System.Management classes the agent calls, answered by the
// plain Hyper-V host in HyperVHost.xml (see HyperVHost.cs) instead of a WMI service.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public enum TextFormat
    {
        CimDtd20 = 1,
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// The stand-in plays one host, so a scope names nothing more than the default one does.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path) { }
        public ManagementScope(string path, ConnectionOptions options) { }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementPath
    {
        public string Path { get; internal set; }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject m_owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { m_owner = owner; }
        public PropertyData this[string name] { get { return new PropertyData { Value = m_owner[name] }; } }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string m_query;
        public ManagementObjectSearcher(string query) { m_query = query; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { m_query = query.QueryString; }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(HyperVHost.Query(m_query)); }
        public void Dispose() { }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> m_items;
        internal ManagementObjectCollection(List<ManagementObject> items) { m_items = items; }
        public int Count { get { return m_items.Count; } }
        public List<ManagementObject>.Enumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    /// <summary>
    /// A copy of an instance's properties, as WMI hands them out: setting one changes this copy
    /// only, until it is handed back to a method. Names are case-insensitive.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) { ClassName = className; }

        public object this[string name]
        {
            get { object value; return Values.TryGetValue(name, out value) ? value : null; }
            set { Values[name] = value; }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        /// <summary>
        /// The instance as CIM XML: INSTANCE with one PROPERTY (or PROPERTY.ARRAY) and VALUE per
        /// property; a null property has no VALUE.
        /// </summary>
        public string GetText(TextFormat format)
        {
            XElement instance = new XElement("INSTANCE", new XAttribute("CLASSNAME", ClassName));
            foreach (KeyValuePair<string, object> p in Values)
            {
                string[] array = p.Value as string[];
                if (array != null)
                {
                    instance.Add(new XElement("PROPERTY.ARRAY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", "string"),
                        new XElement("VALUE.ARRAY", array.Select(v => new XElement("VALUE", v)))));
                }
                else
                {
                    XElement property = new XElement("PROPERTY", new XAttribute("NAME", p.Key), new XAttribute("TYPE", CimType(p.Value)));
                    if (p.Value != null)
                        property.Add(new XElement("VALUE", p.Value is bool ? p.Value.ToString().ToLowerInvariant() : Convert.ToString(p.Value, Globalization.CultureInfo.InvariantCulture)));
                    instance.Add(property);
                }
            }
            return instance.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads back what GetText wrote, with each value in the type its TYPE names.
        /// </summary>
        internal static ManagementBaseObject Parse(string text)
        {
            XElement instance = XElement.Parse(text);
            ManagementBaseObject obj = new ManagementBaseObject((string)instance.Attribute("CLASSNAME"));
            foreach (XElement p in instance.Elements())
            {
                string name = (string)p.Attribute("NAME");
                if (p.Name == "PROPERTY.ARRAY")
                    obj[name] = p.Descendants("VALUE").Select(v => v.Value).ToArray();
                else
                    obj[name] = p.Element("VALUE") == null ? null : FromCim((string)p.Attribute("TYPE"), p.Element("VALUE").Value);
            }
            return obj;
        }

        private static string CimType(object value)
        {
            if (value is ushort) return "uint16";
            if (value is uint) return "uint32";
            if (value is ulong) return "uint64";
            if (value is int) return "sint32";
            if (value is long) return "sint64";
            if (value is bool) return "boolean";
            return "string";
        }

        private static object FromCim(string type, string text)
        {
            switch (type)
            {
                case "uint16": return ushort.Parse(text);
                case "uint32": return uint.Parse(text);
                case "uint64": return ulong.Parse(text);
                case "sint32": return int.Parse(text);
                case "sint64": return long.Parse(text);
                case "boolean": return bool.Parse(text);
                default: return text;
            }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementPath m_path = new ManagementPath();

        internal ManagementObject(string className, string path) : base(className) { m_path.Path = path; }

        /// <summary>
        /// Binds to the instance at path as it is now on the host; an unknown path gives an
        /// instance with no properties.
        /// </summary>
        public ManagementObject(string path) : base(null)
        {
            m_path.Path = path;
            ManagementObject found = HyperVHost.Get(path);
            if (found != null)
            {
                ClassName = found.ClassName;
                Values = found.Values;
            }
        }

        public ManagementPath Path { get { return m_path; } }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(HyperVHost.Related(Path.Path, relatedClass, null));
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier,
            string relatedRole, string thisRole, bool classDefinitionsOnly, object options)
        {
            return new ManagementObjectCollection(HyperVHost.Related(Path.Path, relatedClass, relationshipClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            return HyperVHost.Invoke(ClassName, methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// path is a class name, with or without its namespace before a colon.
        /// </summary>
        public ManagementClass(string path) : base(path.Substring(path.LastIndexOf(':') + 1), path) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(HyperVHost.Query("SELECT * FROM " + ClassName));
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(ClassName, null);
        }
    }
}
