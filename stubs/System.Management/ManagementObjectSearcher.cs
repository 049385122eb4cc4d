// Stand-in for Windows Management Instrumentation (System.Management) on machines without WMI.
// It answers "SELECT props FROM Class [WHERE Prop = 'value']" from the JSON file that the
// environment variable WMI_DATA_FILE names: an object whose keys are WMI class names, each an
// array of rows (property to value). No variable, no file or no such class gives no rows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<prop>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            var match = Wql.Match(_query);
            if (!match.Success)
                throw new ArgumentException($"Unsupported query: {_query}");

            var path = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Array.Empty<ManagementBaseObject>();

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var wmiClass = doc.RootElement.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase));
            if (wmiClass.Value.ValueKind != JsonValueKind.Array)
                return Array.Empty<ManagementBaseObject>();

            var selected = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();
            var results = new List<ManagementBaseObject>();
            foreach (var row in wmiClass.Value.EnumerateArray())
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in row.EnumerateObject())
                    values[property.Name] = ToValue(property.Value);

                // WQL compares strings without regard to case.
                if (match.Groups["prop"].Success &&
                    !string.Equals(values.GetValueOrDefault(match.Groups["prop"].Value)?.ToString(), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                    continue;

                results.Add(new ManagementBaseObject(selected.Contains("*")
                    ? values
                    : selected.ToDictionary(p => p, p => values.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase)));
            }
            return results;
        }

        private static object? ToValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };

        public void Dispose()
        {
        }
    }
}
