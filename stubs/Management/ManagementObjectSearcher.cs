/*
 * Stand-in for WMI (System.Management), which Mono does not implement. The Win32_PnPEntity rows
 * come from the tab-separated file that the RFID_WMI_PNP_ENTITIES environment variable names,
 * whose first line holds the property names; a missing file means no rows. Get() keeps the rows
 * that meet the query's WHERE conditions: `Property = value` and `Property Like "text%"`, joined
 * by AND, compared without regard to case as WQL does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string PnPEntitiesFileVariable = "RFID_WMI_PNP_ENTITIES";

        private static readonly Regex Condition = new Regex(
            @"(\w+)\s*(=|\bLike\b)\s*(""[^""]*""|'[^']*'|[^\s]+)", RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// The FROM part of the query is ignored, so every query reads the same rows whatever class
        /// it names, unlike WMI, which returns instances of the queried class only.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string path = Environment.GetEnvironmentVariable(PnPEntitiesFileVariable);
            var rows = new List<ManagementObject>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new ManagementObjectCollection(rows);
            }
            string[] lines = File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToArray();
            string[] names = lines[0].Split('\t');
            int where = query.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase);
            var conditions = where < 0 ? new Match[0]
                : Regex.Split(query.Substring(where + 7), @"\s+AND\s+", RegexOptions.IgnoreCase).Select(o => Condition.Match(o)).ToArray();
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split('\t');
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Length; i++)
                {
                    // Every value is kept as a string, unlike WMI, which gives typed values such
                    // as a UInt32 for ConfigManagerErrorCode.
                    row[names[i]] = i < values.Length ? values[i] : string.Empty;
                }
                if (conditions.All(o => Meets(row, o)))
                {
                    rows.Add(new ManagementObject(row));
                }
            }
            return new ManagementObjectCollection(rows);
        }

        private static bool Meets(Dictionary<string, object> row, Match condition)
        {
            object value;
            if (!row.TryGetValue(condition.Groups[1].Value, out value))
            {
                return false;
            }
            string wanted = condition.Groups[3].Value.Trim('"', '\'');
            if (condition.Groups[2].Value == "=")
            {
                return string.Equals(value.ToString(), wanted, StringComparison.OrdinalIgnoreCase);
            }
            // Only % and _ act as wildcards here. WQL's [ ] character sets are matched literally
            // by this stub.
            string pattern = "^" + Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value.ToString(), pattern, RegexOptions.IgnoreCase);
        }

        public void Dispose()
        {
        }
    }
}
