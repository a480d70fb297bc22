using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.Ets
{
    /// <summary>
    /// The ETS project of the machine, as the KNX project engine (an external program) offers it:
    /// one project that holds the building parts and the S-Mode devices with their parameters and
    /// datapoint links, and downloads a device through the bus interface.
    /// Device ids are the installation's bus device ids.
    /// </summary>
    public interface IEtsProjectManager
    {
        /// <summary>
        /// Whether the engine can take a project
        /// </summary>
        Task<bool> IsAvailableAsync();

        /// <summary>
        /// How many devices a project may hold
        /// </summary>
        Task<uint> GetSupportedDevicesCount();

        /// <summary>
        /// Removes every building part and device from the project
        /// </summary>
        Task ClearAsync();

        /// <summary>
        /// The bus interface connection to use when the project names none
        /// </summary>
        Task SetFallbackConnection(string connection);

        /// <summary>
        /// Whether a bus interface is there to reach the device
        /// </summary>
        Task<bool> IsConnectionAvailableAsync(string deviceId);

        /// <summary>
        /// Starts the download of the device; its end is read from the GetConfiguration*Async methods
        /// </summary>
        Task ConfigureAsync(string deviceId, bool withIndividualAddress, bool withParameters);

        /// <summary>
        /// Starts the unload of the device; its end is read as for ConfigureAsync
        /// </summary>
        Task UnloadAsync(string deviceId, bool withIndividualAddress);

        Task CancelPendingOperationsAsync();

        Task<DownloadTerminationState> GetConfigurationTerminationStateAsync();

        Task<string> GetConfigurationTerminationMessageAsync();

        /// <summary>
        /// Progress of the running download in percent; -100 while the device waits for its
        /// programming button
        /// </summary>
        Task<int> GetConfigurationProgressAsync();

        /// <summary>
        /// Whether the parameter definition is one of the engine's IP configuration settings, which
        /// are set by definition id instead of the product's Sid
        /// </summary>
        bool IsIpConfigParameter(string definitionId);

        /// <param name="sn">null to add the device without its serial number</param>
        /// <param name="buildingPart">id of the building part holding the device, or null</param>
        Task AddDeviceAsync(string deviceId, string h2p, string orderNumber, string name, int lineAddress, string mediumType,
                            int individualAddress, byte[] sn, string buildingPart, bool withConfigurationLoaded);

        /// <exception cref="ParameterNotFoundException">the device has no such parameter</exception>
        /// <exception cref="ParameterNotSetException">the parameter kept another value</exception>
        Task SetParameterAsync(string deviceId, string sid, string value);

        /// <exception cref="DatapointNotFoundException">the device has no such datapoint</exception>
        Task LinkDatapointAsync(string deviceId, int sid, int groupAddress, bool isSending, bool isTransmit, string groupAddressName);

        /// <param name="parentId">null for a part at the top of the project</param>
        Task AddBuildingPartAsync(string id, string name, BuildingPartType type, string parentId);
    }
}
