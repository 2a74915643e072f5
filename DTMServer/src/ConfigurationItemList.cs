/*
 * Maps parameter names to configuration items, and lists every name that shares one command name,
 * in the dictionary's enumeration order.
 */
using System.Collections.Generic;

namespace DTMServer
{
    public class ConfigurationItemList : Dictionary<string, DeviceConfigurationItem>
    {
        public string DeviceModelId { get; set; }

        public List<string> GetCommandParameters(string commandName)
        {
            var l = new List<string>();
            foreach (string key in Keys)
            {
                string cmd = this[key].CommandName;
                if (cmd == null) 
                    continue;
                if (cmd == commandName) 
                    l.Add(key);
            }

            return l;
        }

    }
}
