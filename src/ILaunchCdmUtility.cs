/*
 * Declares async operations to start the CDM process and check whether it runs.
 */
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.DataMigration
{
    public interface ILaunchCdmUtility
    {
        public Task<bool> LaunchCDMProcessAsync();
        public Task<bool> IsCDMEXERunningAsync();
    }
}
