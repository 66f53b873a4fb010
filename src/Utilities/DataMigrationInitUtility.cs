/*
 * Builds the acknowledgement sent back to the external client for an init request. It pulls device
 * details, warranty status, subscription dates, proxy settings and one app setting from two
 * plugins resolved through IPluginResolver, reads the interactive user from WMI, and writes
 * everything as named entries into the ack's MessageHeader.Message.
 * ConstructInitMessageStructureAsync drives the flow and passes the same ack object through
 * AddCdmInfoDetails and then AddNetworkInfoDetails, each of which adds entries and returns it.
 * Both plugin objects are resolved lazily on first use and cached in instance fields.
 */
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.DataMigration.Interfaces;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.DataMigration.Utilities
{
    /// <summary>
    /// Marked Windows-only because the logged-in user is read through System.Management (WMI),
    /// which exists only on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    /// <summary>
    /// Provides utility function to help the migration feature
    /// </summary>
    public class DataMigrationInitUtility : IDataMigrationInitUtility
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DataMigrationInitUtility));
        /// <summary>
        /// Filled on first access of CentralDataStore; if the resolver returns an object that does
        /// not implement ICentralDataStore, the as-cast leaves this null and the next access
        /// resolves again.
        /// </summary>
        private ICentralDataStore _centralDataStore;
        private readonly IPluginResolver PluginResolver;
        /// <summary>
        /// Backing cache for the Warranty property, filled the same lazy way as _centralDataStore;
        /// the public WarrantyService property does not read or write it.
        /// </summary>
        private IWarranty warrantyService;

        /// <summary>
        /// Object to access the warranty service
        /// </summary>
        public IWarranty WarrantyService { get; set; }

        /// <summary>
        /// Gets the central data store object
        /// </summary>
        public ICentralDataStore CentralDataStore => _centralDataStore ?? (_centralDataStore = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(ICentralDataStore)) as ICentralDataStore);

        /// <summary>
        /// Gets the warranty service
        /// </summary>
        public IWarranty Warranty => warrantyService ?? (warrantyService = PluginResolver.GetExternalPlugin(DataMigrationPlugin.CDMAgent, typeof(IWarranty)) as IWarranty);

        /// <summary>
        /// Default constructor of Utility
        /// </summary>
        /// <param name="pluginResolver"></param>
        public DataMigrationInitUtility(IPluginResolver pluginResolver)
        {
            // Only stored here; nothing is resolved until CentralDataStore or Warranty is first
            // read, so a null resolver fails later, inside the first call.
            PluginResolver = pluginResolver;
        }

        /// <summary>
        /// Constructs Init Structure of Message
        /// </summary>
        /// <returns></returns>
        public async Task<BaseModel> ConstructInitMessageStructureAsync(BaseModel originalRequest)
        {
            try
            {
                // Everything in the try shares one catch, so any failure (plugin call, WMI query,
                // bad setting value) produces the failed ack built in the catch instead of a
                // partially filled one.
                Logger.Info($"Forming Ack message for MessageID-{originalRequest.MessageHeader.MessageID} and Command-{originalRequest.MessageHeader.Command}");
                var ackObject = DataMigrationHelper.FormAckMessageForExternalClient(originalRequest.MessageHeader.MessageID, originalRequest.MessageHeader.Command);
                // The plugin calls are awaited one after another, not in parallel; a failure in
                // any of them skips all later steps.
                DeviceDetails initDeviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
                WarrantyDetails warrantyDetails = await Warranty.GetWarrantyAsync();
                Proxy proxy = await CentralDataStore.GetProxyAsync();
                var strlanguage = string.Empty;
                var hideWarrantyAlert = await CentralDataStore.GetAppSettingsValueAsync(EAppSetting.WarrantyDetailsHidden);
                CdmSubcription cdmDetails = await Warranty.GetCDMSubscriptionDetailsAsync();

                // Try to add logged in User name instead of SYSTEM and pass to CDM.
                var wmiInfo = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                // First() throws when WMI returns no row; the catch below then turns that into a
                // failed ack.
                var loggedInUser = wmiInfo.Get().Cast<ManagementBaseObject>().First();
                string userDetails = (string)loggedInUser["UserName"];
                // UserName is empty when no user is interactively logged on (for example, a
                // service running with no desktop session), so the entry falls back to the literal
                // SYSTEM.
                if (string.IsNullOrWhiteSpace(userDetails))
                {
                    userDetails = "SYSTEM";
                }

                ackObject.MessageHeader.Message.Add(EInitMessage.Language.ToString(), !string.IsNullOrEmpty(strlanguage) ? strlanguage : "en-US");
                // An unset setting counts as true; otherwise the text is parsed, so "False" gives
                // false and "True" gives true, while text such as "yes" makes Convert.ToBoolean
                // throw and the whole ack fail.
                ackObject.MessageHeader.Message.Add(EInitMessage.WarrantyAlert.ToString(), string.IsNullOrEmpty(hideWarrantyAlert) || Convert.ToBoolean(hideWarrantyAlert));
                // A null warranty result is reported as EWarrantyStatus.Unknown instead of
                // failing.
                ackObject.MessageHeader.Message.Add(EInitMessage.WarrantyCode.ToString(), (warrantyDetails != null) ? warrantyDetails.Status : EWarrantyStatus.Unknown);
                ackObject.MessageHeader.Message.Add(EInitMessage.LoggedInuserDetails.ToString(), userDetails);
                // Subscription and service tag entries are added first; the network entries are
                // added last, to the same ack object.
                var modifiedAck = AddCdmInfoDetails(cdmDetails, initDeviceDetails, ackObject);
                var defaultWebProxy = GetDefaultWebProxy(proxy);
                var modifiedObject = AddNetworkInfoDetails(proxy, defaultWebProxy, modifiedAck);
                return modifiedObject;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while forming ack message for MessageId:{originalRequest.MessageHeader.MessageID} and Command:{originalRequest.MessageHeader.Command} {Environment.NewLine} Details:{ex.Message}");
                // A new ack is built so that no entries from the failed attempt are carried over;
                // only Status is changed, to false.
                var ackObject = DataMigrationHelper.FormAckMessageForExternalClient(originalRequest.MessageHeader.MessageID, originalRequest.MessageHeader.Command);
                ackObject.MessageHeader.Status = false;
                return ackObject;
            }
        }

        /// <summary>
        /// Add CDM subscription and device service tag  info
        /// </summary>
        /// <param name="cdmDetails"></param>
        /// <param name="deviceDetails"></param>
        /// <param name="responseObject"></param>
        /// <returns></returns>
        public BaseModel AddCdmInfoDetails(CdmSubcription cdmDetails, DeviceDetails deviceDetails, BaseModel responseObject)
        {
            // Each null input skips its own entries, so the ack may lack the subscription keys,
            // the ServiceTag key, or both.
            if (cdmDetails != null)
            {
                responseObject.MessageHeader.Message.Add(EInitMessage.ServiceLevelCode.ToString(), cdmDetails.ServiceLevelCode);
                // Dates use the round-trip-like pattern with a numeric UTC offset, e.g. a local
                // time ending in +05:30.
                responseObject.MessageHeader.Message.Add(EInitMessage.StartDate.ToString(), cdmDetails.StartDate.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                responseObject.MessageHeader.Message.Add(EInitMessage.EndDate.ToString(), cdmDetails.EndDate.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            }
            if (deviceDetails != null)
            {
                responseObject.MessageHeader.Message.Add(EInitMessage.ServiceTag.ToString(), deviceDetails.ServiceTag);
            }
            return responseObject;
        }

        /// <summary>
        /// To form a base init message object
        /// </summary>
        /// <param name="proxy"></param>
        /// <param name="webProxy"></param>
        /// <returns></returns>
        public BaseModel AddNetworkInfoDetails(Proxy proxy, WebProxy webProxy, BaseModel response)
        {
            try
            {
                if (proxy != null
                    && ((!(webProxy.Address == null)
                       && !string.IsNullOrEmpty(proxy.ProxyAddress) && webProxy.Address.ToString().Contains(proxy.ProxyAddress)) || IsProxyAddressNull(proxy.ProxyAddress)))
                {
                    // Reached also when ProxyAddress is empty, in which case both address entries
                    // become empty strings and port, user name and secret are still copied.
                    response.MessageHeader.Message.Add(EInitMessage.DefaultProxyAddress.ToString(), proxy.ProxyAddress != null ? proxy.ProxyAddress.ToString() : string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyAddress.ToString(), !string.IsNullOrEmpty(proxy.ProxyAddress) ? proxy.ProxyAddress.ToString() : string.Empty);
                    // The port is stored as an integer here, whereas the else branch stores an
                    // empty string for the same key.
                    response.MessageHeader.Message.Add(EInitMessage.ProxyPort.ToString(), proxy.ProxyPort != 0 ? proxy.ProxyPort : 0);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyUserName.ToString(), !string.IsNullOrEmpty(proxy.ProxyUserName) ? proxy.ProxyUserName.ToString() : string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyPassword.ToString(), !string.IsNullOrEmpty(proxy.ProxySecretCode) ? proxy.ProxySecretCode.ToString() : string.Empty);
                }
                else
                {
                    // Any mismatch, or a null stored proxy, still writes all five keys, so the
                    // receiver always sees the same key set.
                    response.MessageHeader.Message.Add(EInitMessage.DefaultProxyAddress.ToString(), string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyAddress.ToString(), string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyPort.ToString(), string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyUserName.ToString(), string.Empty);
                    response.MessageHeader.Message.Add(EInitMessage.ProxyPassword.ToString(), string.Empty);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the response is returned with whatever entries
                // were added before the exception.
                Logger.Error($"Error occurred while forming network message for MessageId:{response.MessageHeader.MessageID} and Command:{response.MessageHeader.Command} {Environment.NewLine} Details:{ex.Message}");
            }
            return response;
        }

        /// <summary>
        /// True for null or an empty string; whitespace counts as a value.
        /// </summary>
        static bool IsProxyAddressNull(string ProxyAddress)
        {
            return string.IsNullOrEmpty(ProxyAddress);
        }

        /// <summary>
        /// To get the default web proxy
        /// </summary>
        /// <param name="proxy"></param>
        /// <returns></returns>
        private static WebProxy GetDefaultWebProxy(Proxy proxy)
        {
            try
            {
                // The cast throws when the system default proxy is not a WebProxy instance; the
                // catch then builds one from the stored Proxy settings.
                return (WebProxy)WebRequest.DefaultWebProxy;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while retrieving proxy settings " + ex.Message);
                return ProxyUtility.ConvertProxyToWebProxy(proxy);
            }
        }
    }
}
