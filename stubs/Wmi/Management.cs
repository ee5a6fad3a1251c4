// Stand-in for Windows' WMI (System.Management): an in-memory repository holding the RDP-Tcp
// Win32_TSGeneralSetting and this machine's Win32_ComputerSystem, with the queries, objects and
// methods that the plug-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class Repository
    {
        public static readonly List<ManagementBaseObject> Instances = new List<ManagementBaseObject>
        {
            new ManagementBaseObject("Win32_TSGeneralSetting", new Dictionary<string, object>
            {
                { "TerminalName", "RDP-Tcp" }, { "SSLCertificateSHA1Hash", String.Empty }, { "SecurityLayer", 2u }
            }),
            new ManagementBaseObject("Win32_ComputerSystem", new Dictionary<string, object>
            {
                { "Name", Environment.MachineName }
            })
        };

        public static IEnumerable<ManagementBaseObject> Select(string className, string property, string value)
        {
            return Instances.Where(i => String.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase)
                && (property == null || String.Equals(Convert.ToString(i[property]), value, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }

        /// <summary>
        /// This stub has an empty body, unlike WMI, which connects to the scope's namespace here.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex s_Select = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '([^']*)')?$", RegexOptions.IgnoreCase);

        private readonly ObjectQuery m_Query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            // The scope is ignored. WMI would run the query in the scope's namespace.
            m_Query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * FROM a class, with at most one WHERE property = 'value' test, is
            // accepted. WMI takes fuller WQL.
            Match m = s_Select.Match(m_Query.QueryString.Trim());
            if (!m.Success)
            {
                throw new ArgumentException("Invalid query: " + m_Query.QueryString);
            }
            string property = m.Groups[2].Success ? m.Groups[2].Value : null;
            return new ManagementObjectCollection(Repository.Select(m.Groups[1].Value, property, m.Groups[3].Value)
                .Select(i => new ManagementObject(i)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties;

        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            ClassName = className;
            Properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        internal string ClassName { get; private set; }

        public object this[string propertyName]
        {
            // A property that is not defined gives null in this stub, unlike WMI, which throws a
            // ManagementException.
            get { return Properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { Properties[propertyName] = value; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>A copy of a repository instance: values set on it reach the repository on Put().</summary>
    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private static readonly Regex s_Path = new Regex(@"^(\w+)\.(\w+)='([^']*)'$");

        private readonly ManagementBaseObject m_Instance;

        internal ManagementObject(ManagementBaseObject instance)
            : base(instance.ClassName, instance.Properties)
        {
            m_Instance = instance;
        }

        public ManagementObject(string path)
            : this(Find(path))
        {
        }

        private static ManagementBaseObject Find(string path)
        {
            Match m = s_Path.Match(path);
            ManagementBaseObject instance = m.Success ? Repository.Select(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value).FirstOrDefault() : null;
            if (instance == null)
            {
                throw new ArgumentException("Not found: " + path);
            }
            return instance;
        }

        public void Put()
        {
            foreach (KeyValuePair<string, object> property in Properties)
            {
                m_Instance[property.Key] = property.Value;
            }
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "SetSecurityLayer")
            {
                throw new ArgumentException("Unknown method: " + methodName);
            }
            // Only SetSecurityLayer is known here, and it always answers 0. WMI calls any method
            // the class defines.
            m_Instance["SecurityLayer"] = this["SecurityLayer"] = Convert.ToUInt32(args[0]);
            return 0u;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(methodName, new Dictionary<string, object>());
        }

        /// <summary>Rename answers 0 for a valid computer name; the name takes effect at the next start.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "Rename")
            {
                throw new ArgumentException("Unknown method: " + methodName);
            }
            string name = Convert.ToString(inParameters["Name"]);
            // The name is only checked and is never applied to the machine, unlike WMI's Rename.
            uint returnValue = Regex.IsMatch(name, "^[A-Za-z0-9-]{1,15}$") ? 0u : 87u;
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object> { { "ReturnValue", returnValue } });
        }

        public void Dispose()
        {
        }
    }
}
