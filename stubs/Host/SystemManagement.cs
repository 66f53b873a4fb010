// Stand-in for System.Management: WMI does not exist here. The one query the plug-in makes,
// "SELECT UserName FROM Win32_ComputerSystem", is answered with the user logged in on this machine.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> values)
        {
            properties = values;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher(string queryString)
    {
        public string QueryString { get; } = queryString;

        public IEnumerable<ManagementBaseObject> Get()
        {
            if (!QueryString.Contains("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only the Win32_ComputerSystem query is supported: " + QueryString);
            }
            yield return new ManagementBaseObject(new Dictionary<string, object> { ["UserName"] = Environment.MachineName + "\\" + Environment.UserName });
        }
    }
}
