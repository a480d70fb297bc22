// Stand-in for the ETS engine (it is not the real engine): its project manager, what
// EtsProjectManagerFactory loads. It fills the machine's one EtsProject with what it is given and
// answers from it. No bus interface is there: IsConnectionAvailableAsync is false and a download
// or unload started anyway ends at once as Failed. It has no product database, so it keeps any
// H2P, parameter and datapoint Sid, and it has no licence limit on the number of devices.
using System;
using System.Threading.Tasks;
using Welsaria.Peldenor.Core.Configuration.Ets;

namespace Ets
{
    public class EtsProjectManager : IEtsProjectManager
    {
        internal const string NO_BUS_INTERFACE = "No KNX bus interface is connected";

        public static EtsProject Project { get; } = new EtsProject();

        public Task<bool> IsAvailableAsync() => Task.FromResult(true);

        public Task<uint> GetSupportedDevicesCount() => Task.FromResult(uint.MaxValue);

        public Task ClearAsync()
        {
            Project.Clear();
            return Task.CompletedTask;
        }

        public Task SetFallbackConnection(string connection)
        {
            Project.FallbackConnection = connection;
            return Task.CompletedTask;
        }

        public Task<bool> IsConnectionAvailableAsync(string deviceId) => Task.FromResult(false);

        public Task ConfigureAsync(string deviceId, bool withIndividualAddress, bool withParameters) => StartDownload(deviceId);

        public Task UnloadAsync(string deviceId, bool withIndividualAddress) => StartDownload(deviceId);

        private Task StartDownload(string deviceId)
        {
            if (!Project.Devices.ContainsKey(deviceId))
                throw new ArgumentException("The project holds no device " + deviceId, nameof(deviceId));
            Project.Progress = 0;
            Project.TerminationState = DownloadTerminationState.Failed;
            Project.TerminationMessage = NO_BUS_INTERFACE;
            return Task.CompletedTask;
        }

        // Downloads end as soon as they start, so nothing is ever pending.
        public Task CancelPendingOperationsAsync() => Task.CompletedTask;

        public Task<DownloadTerminationState> GetConfigurationTerminationStateAsync() => Task.FromResult(Project.TerminationState);

        public Task<string> GetConfigurationTerminationMessageAsync() => Task.FromResult(Project.TerminationMessage);

        public Task<int> GetConfigurationProgressAsync() => Task.FromResult(Project.Progress);

        // The stand-in keeps every parameter under the Sid it is given and has no IP settings of its own.
        public bool IsIpConfigParameter(string definitionId) => false;

        public Task AddDeviceAsync(string deviceId, string h2p, string orderNumber, string name, int lineAddress, string mediumType,
                                   int individualAddress, byte[] sn, string buildingPart, bool withConfigurationLoaded)
        {
            if (buildingPart != null && !Project.BuildingParts.ContainsKey(buildingPart))
                throw new ArgumentException("The project holds no building part " + buildingPart, nameof(buildingPart));
            Project.Devices[deviceId] = new EtsProject.Device
            {
                Id = deviceId, H2p = h2p, OrderNumber = orderNumber, Name = name, LineAddress = lineAddress, MediumType = mediumType,
                IndividualAddress = individualAddress, SerialNumber = sn, BuildingPart = buildingPart, ConfigurationLoaded = withConfigurationLoaded
            };
            return Task.CompletedTask;
        }

        public Task SetParameterAsync(string deviceId, string sid, string value)
        {
            Project.Devices[deviceId].Parameters[sid] = value;
            return Task.CompletedTask;
        }

        public Task LinkDatapointAsync(string deviceId, int sid, int groupAddress, bool isSending, bool isTransmit, string groupAddressName)
        {
            Project.Devices[deviceId].Links.Add(new EtsProject.Link
            {
                Sid = sid, GroupAddress = groupAddress, IsSending = isSending, IsTransmit = isTransmit, GroupAddressName = groupAddressName
            });
            return Task.CompletedTask;
        }

        public Task AddBuildingPartAsync(string id, string name, BuildingPartType type, string parentId)
        {
            if (parentId != null && !Project.BuildingParts.ContainsKey(parentId))
                throw new ArgumentException("The project holds no building part " + parentId, nameof(parentId));
            Project.BuildingParts[id] = new EtsProject.BuildingPart { Id = id, Name = name, Type = type, ParentId = parentId };
            return Task.CompletedTask;
        }
    }
}
