// Stand-in for Windows Management Instrumentation (System.Management) on machines without WMI:
// one row of a ManagementObjectSearcher answer, read by property name.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IReadOnlyDictionary<string, object?> _properties;

        internal ManagementBaseObject(IReadOnlyDictionary<string, object?> properties)
        {
            _properties = properties;
        }

        public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);
    }
}
