/*
 * Contract for building init messages and adding network and CDM details to responses.
 */
using Torritix.DordeTor.Client.DomainModel;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces
{
    public interface IDataMigrationInitUtility
    {
        public Task<BaseModel> ConstructInitMessageStructureAsync(BaseModel originalRequest);

        /// <summary>
        /// Takes a Proxy model and a System.Net WebProxy together with the response.
        /// </summary>
        public BaseModel AddNetworkInfoDetails(Proxy proxy, WebProxy webProxy, BaseModel response);

        public BaseModel AddCdmInfoDetails(CdmSubcription cdmDetails, DeviceDetails deviceDetails, BaseModel responseObject);
    }
}
