// Stand-in for the host's Torritix.DordeTor.Client.ServiceRegistry: finds a plug-in of the agent
// by the interface it implements.
using System;
using System.Linq;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.None);
    }

    public class PluginResolver : IPluginResolver
    {
        public object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.None) => agent.Plugins.FirstOrDefault(pluginType.IsInstanceOfType);
    }
}
