using Welsaria.Peldenor.Core.Configuration.Ets;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    /// <summary>
    /// Builds the ETS project for all S-Mode devices: it clears the project, recreates the domain
    /// tree, and then adds each device with its parameters and datapoint links.
    /// </summary>
    public class EtsProjectGenerator
    {
        private Installation m_inst;
        private IEtsProjectManager m_etsProjectManager;

        private CancellationToken m_cancel;
        private IProgress<int> m_progress;
        private int m_maxProgress;
        private int m_currentProgress;

        const int CLEAR_WEIGHT = 10;
        const int DOMAIN_WEIGHT = 2;
        const int DEVICE_WEIGHT = 10;
        const int PARAMS_WEIGHT = 100;
        const int DATAPOINTS_WEIGHT = 10;

        public IDomainNamingStrategy DomainNamingStrategy { get; set; } = new DefaultDomainNamingStrategy();
        public IDeviceNamingStrategy DeviceNamingStrategy { get; set; }
        public IGroupAddressNamingStrategy GroupAddressNamingStrategy { get; set; }

        public EtsProjectGenerator(Installation inst)
        {
            m_inst = inst;
            m_etsProjectManager = EtsProjectManagerFactory.Create();
        }

        public async Task GenerateAsync(CancellationToken cancel, IProgress<int> progress)
        {
            m_cancel = cancel;
            m_progress = progress;
            var devices = m_inst.GetBusDevices(BusType.SMode);
            m_currentProgress = 0;
            // The total is counted in weight units. For example, 3 domains and 2 devices give 10 +
            // 3*2 + 2*(10+100+10) = 256.
            m_maxProgress = CLEAR_WEIGHT + m_inst.GetAllDomains().Count * DOMAIN_WEIGHT + devices.Count * (DEVICE_WEIGHT + PARAMS_WEIGHT + DATAPOINTS_WEIGHT);
            await m_etsProjectManager.ClearAsync().ConfigureAwait(false);
            m_cancel.ThrowIfCancellationRequested();
            UpdateProgress(CLEAR_WEIGHT);
            // Domains are added before devices, because each device is placed under the ETS part
            // whose id is its domain id.
            foreach (var d in m_inst.GetBuildings())
            {
                await AddDomain(d, null).ConfigureAwait(false);
            }
            var batchGroupAddressNames = new Dictionary<int, string>();
            foreach (var d in devices)
            {
                var deviceGenerator = new EtsDeviceGenerator(d, m_etsProjectManager);
                // A null strategy leaves the device generator's own default in place.
                if (DeviceNamingStrategy != null)
                {
                    deviceGenerator.DeviceNamingStrategy = DeviceNamingStrategy;
                }
                if (GroupAddressNamingStrategy != null)
                {
                    deviceGenerator.GroupAddressNamingStrategy = GroupAddressNamingStrategy;
                }
                else
                {
                    // in the batch generation we want the names to be cached, so that the same group address gets
                    // the same name every time. This is normally not an issue, but when there is name mapping that 
                    // depends on wording matching (zigbee consolidated), then there can be differences because the
                    // default strategy is simple, but the consolidated strategy can change the order of the given name
                    // since the group address content changes all the time. Therefore, when using the batch generator
                    // we always wrap the GroupAddressNamingStrategy in one that reuses the names cached for all devices.
                    deviceGenerator.GroupAddressNamingStrategy = new DefaultGroupAddressNamingStrategy(deviceGenerator.GroupAddressNamingStrategy, batchGroupAddressNames);
                }
                // The device goes under the plain domain id. For a building or floor with devices,
                // that id belongs to the child part, while the domain itself uses "domain-{id}".
                await deviceGenerator.AddDeviceAsync(d.DomainId.ToString(), BusDeviceDesigner.IsConfigured(d), true).ConfigureAwait(false);
                // Cancellation is only checked between steps, so a call already in flight always
                // finishes first.
                m_cancel.ThrowIfCancellationRequested();
                UpdateProgress(DEVICE_WEIGHT);
                await deviceGenerator.SetParametersAsync().ConfigureAwait(false);
                m_cancel.ThrowIfCancellationRequested();
                UpdateProgress(PARAMS_WEIGHT);
                await deviceGenerator.LinkDatapointsAsync().ConfigureAwait(false);
                m_cancel.ThrowIfCancellationRequested();
                UpdateProgress(DATAPOINTS_WEIGHT);
            }
        }

        private async Task AddDomain(Domain domain, string etsParentId)
        {
            var buildingPartType = BuildingPartType.Building;
            var useDummyRoom = false;

            switch (domain.DomainType)
            {
                case DomainType.Building:
                    buildingPartType = BuildingPartType.Building;
                    // A building or floor holding S-Mode devices gets an extra child part. The
                    // domain becomes "domain-{id}", and a Zone part with the plain id holds its
                    // devices.
                    useDummyRoom = domain.GetBusDevices(BusType.SMode).Count > 0;
                    break;
                case DomainType.Floor:
                    buildingPartType = BuildingPartType.Floor;
                    useDummyRoom = domain.GetBusDevices(BusType.SMode).Count > 0;
                    break;
                case DomainType.Panel:
                    break;
                case DomainType.Zone:
                    buildingPartType = BuildingPartType.Zone;
                    break;
                case DomainType.SubZone:
                    buildingPartType = BuildingPartType.Zone;
                    break;
                case DomainType.Room:
                    break;
                default:
                    break;
            }

            string etsDomainId = domain.Id.ToString();
            string nextEtsParentId;

            // Children of a zone are attached to the zone's parent rather than to the zone itself,
            // so they appear beside it.
            if (domain.DomainType == DomainType.Zone)
            {
                nextEtsParentId = etsParentId;
            }
            else
            {
                if (useDummyRoom)
                {
                    nextEtsParentId = "domain-" + domain.Id.ToString();
                    etsDomainId = nextEtsParentId;
                }
                else
                {
                    nextEtsParentId = domain.Id.ToString();
                }
            }

            string name;
            if (domain.DomainType == DomainType.Panel)
            {
                // Setup dummy structure, since ETS doesn't support panels as a domain type.
                // In order to do this, we always create two dummy nodes and a dummy node for
                // each of the building/floor/zone created. The structure will end up as:

                // 1. Building
                // 2. Panel
                // 3. Dummy (floor)
                // 4. Dummy (room)
                // 5. Device

                // 2. panel
                var building = m_inst.GetBuildings().First();
                // Panels always hang under the first building, using its "domain-" id when that
                // building has devices. First() throws when there are no buildings.
                var parentPartType = building.GetBusDevices(BusType.SMode).Count > 0
                    ? "domain-" + building.Id.ToString()
                    : building.Id.ToString();
                // The panel part gets "{buildingId}-{panelId}" so its Room child can take the
                // plain panel id. That child is where the panel's devices and child domains land.
                var parentId = building.Id.ToString() + "-" + domain.Id.ToString();
                name = DomainNamingStrategy.GetName(domain);
                await m_etsProjectManager.AddBuildingPartAsync(parentId, name, BuildingPartType.Zone, parentPartType).ConfigureAwait(false);

                // 3. dummy (floor)
                await m_etsProjectManager.AddBuildingPartAsync(domain.Id.ToString(), name, BuildingPartType.Room, parentId).ConfigureAwait(false);
            }
            else
            {
                // add the domain normally, 2-3 (room)
                name = DomainNamingStrategy.GetName(domain);
                await m_etsProjectManager.AddBuildingPartAsync(etsDomainId, name, buildingPartType, etsParentId).ConfigureAwait(false);
                if (useDummyRoom)
                {
                    // 3-4 (room)
                    await m_etsProjectManager.AddBuildingPartAsync(domain.Id.ToString(), name, BuildingPartType.Zone, etsDomainId).ConfigureAwait(false);
                }
            }

            m_cancel.ThrowIfCancellationRequested();
            UpdateProgress(DOMAIN_WEIGHT);
            foreach (var childDomain in domain.GetChildren())
            {
                await AddDomain(childDomain, nextEtsParentId).ConfigureAwait(false);
            }
        }

        public async Task<uint> GetSupportedDevicesCountAsync()
        {
            var count = await m_etsProjectManager.GetSupportedDevicesCount().ConfigureAwait(false);
            return count;
        }

        private void UpdateProgress(int increment)
        {
            m_currentProgress += increment;
            // The value is clamped so the report never exceeds 100. m_maxProgress is at least
            // CLEAR_WEIGHT, so it is never zero. For example, 128 of 256 reports 50.
            if (m_currentProgress >= m_maxProgress) m_currentProgress = m_maxProgress;
            if (m_progress != null)
            {
                m_progress.Report((int)((double)m_currentProgress / m_maxProgress * 100.0));
            }
        }

        private class DefaultDomainNamingStrategy : IDomainNamingStrategy
        {
            public string GetName(Domain domain)
            {
                string name = domain.Name;
                if (domain.DomainType == DomainType.SubZone)
                {
                    // A sub-zone is named after its parent, for example "Zone A / Sub 1". This
                    // requires Parent to be set.
                    name = domain.Parent.Name + " / " + name;
                }
                return name;
            }
        }

        /// <summary>
        /// When exporting a batch of ETS configurations we want the names to be cached, so that the same group address gets
        /// the same name every time. This is normally not an issue, but when there is name mapping that depends on wording matching (zigbee consolidated),
        /// then there can be differences because the default strategy is simple, but the consolidated strategy can change the order of the given name
        /// since the group address content changes all the time.
        /// </summary>
        private class DefaultGroupAddressNamingStrategy : IGroupAddressNamingStrategy
        {
            private IGroupAddressNamingStrategy m_groupAddressNamingStrategy;
            private Dictionary<int, string> m_names;

            public DefaultGroupAddressNamingStrategy(IGroupAddressNamingStrategy groupAddressNamingStrategy, Dictionary<int, string> names)
            {
                m_groupAddressNamingStrategy = groupAddressNamingStrategy;
                m_names = names;
            }

            public string GetName(GroupAddress address)
            {
                string name;
                // The cache is keyed by the numeric address. The first name computed for an
                // address is returned for every later request sharing this cache.
                if (!m_names.TryGetValue(address.Address, out name))
                {
                    name = m_groupAddressNamingStrategy.GetName(address);
                    m_names[address.Address] = name;
                }
                return name;
            }
        }
    }
}
