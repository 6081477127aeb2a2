// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException. It
// evaluates the WQL shapes the programs use,
//   SELECT * | p1, p2 FROM Class [WHERE p LIKE '%x%' | p != 0 | p = 'x' [AND ...]]
// over the instances listed as [wmi Class] sections in the simulated module's file. No file or
// no match gives an empty result.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MbnApi;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(?<prop>\w+)\s*(?<op>LIKE|!=|<>|=)\s*(?<value>'(?:[^'\\]|\\.)*'|\S+)\s*", RegexOptions.IgnoreCase);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// The scope argument is ignored in this stub, unlike System.Management, where it names the
        /// WMI namespace to query.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        // The stand-in holds no WMI handles, so disposing releases nothing.
        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            Match select = Select.Match(query);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string[] props = select.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            foreach (var instance in SimulatedModule.Sections("wmi").Where(s => string.Compare(s.Key, select.Groups["cls"].Value, StringComparison.OrdinalIgnoreCase) == 0))
            {
                List<KeyValuePair<string, string>> values = SimulatedModule.Pairs(instance.Value);
                if (select.Groups["where"].Success && !Matches(select.Groups["where"].Value, values))
                {
                    continue;
                }
                // Every property value here is the string from the module file, while real WMI
                // gives typed values such as integers and arrays.
                List<PropertyData> data = props.Contains("*")
                    ? values.Select(v => new PropertyData(v.Key, v.Value)).ToList()
                    : props.Select(p => new PropertyData(p, values.Where(v => Same(v.Key, p)).Select(v => v.Value).FirstOrDefault())).ToList();
                found.Add(new ManagementObject(data));
            }
            return new ManagementObjectCollection(found);
        }

        private static bool Matches(string where, List<KeyValuePair<string, string>> values)
        {
            string rest = where;
            while (true)
            {
                Match condition = Condition.Match(rest);
                if (!condition.Success)
                {
                    throw new ManagementException("Invalid query");
                }
                string actual = values.Where(v => Same(v.Key, condition.Groups["prop"].Value)).Select(v => v.Value).FirstOrDefault();
                if (!Holds(actual, condition.Groups["op"].Value.ToUpperInvariant(), Literal(condition.Groups["value"].Value)))
                {
                    return false;
                }
                rest = rest.Substring(condition.Length);
                if (rest.Trim().Length == 0)
                {
                    return true;
                }
                Match and = Regex.Match(rest, @"^AND\s+", RegexOptions.IgnoreCase);
                if (!and.Success)
                {
                    throw new ManagementException("Invalid query");
                }
                rest = rest.Substring(and.Length);
            }
        }

        private static bool Holds(string actual, string op, string expected)
        {
            if (actual == null)
            {
                return false;
            }
            if (op == "LIKE")
            {
                string pattern = "^" + string.Join(".*", expected.Split('%').Select(Regex.Escape)) + "$";
                return Regex.IsMatch(actual, pattern.Replace("_", "."), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            bool equal = double.TryParse(actual, out double a) && double.TryParse(expected, out double b)
                ? a == b
                : string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase) == 0;
            return op == "=" ? equal : !equal;
        }

        /// <summary>A quoted WQL string with its backslash escapes undone, or a bare value.</summary>
        private static string Literal(string value)
        {
            if (!value.StartsWith("'"))
            {
                return value;
            }
            StringBuilder text = new StringBuilder();
            for (int i = 1; i < value.Length - 1; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length - 1)
                {
                    i++;
                }
                text.Append(value[i]);
            }
            return text.ToString();
        }

        private static bool Same(string a, string b)
        {
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.Cast<ManagementBaseObject>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Disposing releases nothing in this stub, unlike System.Management, whose collection
        /// releases its WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        public object GetPropertyValue(string propertyName)
        {
            PropertyData data = Properties.FirstOrDefault(p => string.Compare(p.Name, propertyName, StringComparison.OrdinalIgnoreCase) == 0);
            if (data == null)
            {
                throw new ManagementException("Not found");
            }
            return data.Value;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public PropertyDataEnumerator GetEnumerator()
        {
            return new PropertyDataEnumerator(properties);
        }

        IEnumerator<PropertyData> IEnumerable<PropertyData>.GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        public class PropertyDataEnumerator : IEnumerator
        {
            private readonly List<PropertyData> properties;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> properties)
            {
                this.properties = properties;
            }

            public PropertyData Current
            {
                get { return properties[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < properties.Count;
            }

            public void Reset()
            {
                index = -1;
            }
        }
    }
}
