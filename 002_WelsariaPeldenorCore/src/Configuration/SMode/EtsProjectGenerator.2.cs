/*
 * Builds an ETS project from an installation's S-Mode bus devices. GenerateAsync clears the
 * project through the manager created in the constructor. It then walks the domain tree from each
 * building, adding building parts, and for each device adds it, sets its parameters and links its
 * datapoints. The cancellation token and progress reporter are stored in fields that AddDomain and
 * UpdateProgress read, so those only work inside a GenerateAsync run. Progress is a weighted total
 * fixed up front and reported as a percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Configuration.Ets;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    public class EtsProjectGenerator
    {
        public IDeviceNamingStrategy DeviceNamingStrategy { get; set; }

        public IGroupAddressNamingStrategy GroupAddressNamingStrategy { get; set; }

        /// <summary>
        /// Used for every domain name unless replaced; unlike the other two strategies it is never
        /// null by default.
        /// </summary>
        public IDomainNamingStrategy DomainNamingStrategy { get; set; } = new DefaultDomainNamingStrategy();

        private class DefaultDomainNamingStrategy : IDomainNamingStrategy
        {
            public string GetName(Domain domain)
            {
                string name = domain.Name;
                if (domain.DomainType == DomainType.SubZone)
                {
                    // A sub-zone is prefixed with its parent's name, e.g. parent "Kitchen" and
                    // sub-zone "Counter" give "Kitchen / Counter"; this reads Parent, so a
                    // sub-zone needs one.
                    name = domain.Parent.Name + " / " + name;
                }
                return name;
            }
        }

        /// <summary>
        /// Wraps another strategy and remembers the first name it returned for each address number,
        /// so later GroupAddress objects with the same number get that name.
        /// </summary>
        private class DefaultGroupAddressNamingStrategy : IGroupAddressNamingStrategy
        {
            private IGroupAddressNamingStrategy m_groupAddressNamingStrategy;

            /// <summary>
            /// A new wrapper is built per device in GenerateAsync, so this cache does not span
            /// devices.
            /// </summary>
            private Dictionary<int, string> m_names = new Dictionary<int, string>();

            public DefaultGroupAddressNamingStrategy(IGroupAddressNamingStrategy groupAddressNamingStrategy)
            {
                m_groupAddressNamingStrategy = groupAddressNamingStrategy;
            }

            public string GetName(GroupAddress address)
            {
                string name;
                if (!m_names.TryGetValue(address.Address, out name))
                {
                    name = m_groupAddressNamingStrategy.GetName(address);
                    m_names[address.Address] = name;
                }
                return name;
            }
        }

        public EtsProjectGenerator(Installation inst)
        {
            m_inst = inst;
            m_etsProjectManager = EtsProjectManagerFactory.Create();
        }

        private Installation m_inst;
        private IEtsProjectManager m_etsProjectManager;
        private CancellationToken m_cancel;
        IProgress<int> m_progress;
        private int m_maxProgress;
        private int m_currentProgress;

        public async Task GenerateAsync(CancellationToken cancel, IProgress<int> progress)
        {
            m_cancel = cancel;
            m_progress = progress;

            var devices = m_inst.GetBusDevices(BusType.SMode);

            m_currentProgress = 0;
            // E.g. 5 domains and 3 devices give 10 + 5*2 + 3*(10+100+10) = 380.
            m_maxProgress = CLEAR_WEIGHT + (m_inst.GetAllDomains().Count * DOMAIN_WEIGHT) + (devices.Count * (DEVICE_WEIGHT + PARAMS_WEIGHT + DATAPOINTS_WEIGHT));

            // Clearing comes first, so the parts and devices added below are written to an emptied
            // project.
            await m_etsProjectManager.ClearAsync().ConfigureAwait(continueOnCapturedContext: false);
            m_cancel.ThrowIfCancellationRequested();

            UpdateProgress(CLEAR_WEIGHT);

            var buildings = m_inst.GetBuildings();
            foreach (var b in buildings)
            {
                // Buildings are the roots of the ETS tree and have no parent id.
                await AddDomain(b, null).ConfigureAwait(continueOnCapturedContext: false);
            }

            foreach (var device in devices)
            {
                EtsDeviceGenerator deviceGenerator = new EtsDeviceGenerator(device, m_etsProjectManager);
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
                    // Wraps whatever strategy the device generator already holds, adding
                    // per-device caching.
                    deviceGenerator.GroupAddressNamingStrategy = new DefaultGroupAddressNamingStrategy(deviceGenerator.GroupAddressNamingStrategy);
                }

                // The device is filed under the part whose id is its domain's plain Id string;
                // AddDomain gives every domain such a part: a room for building and floor domains
                // that hold devices, and a distribution board for panels.
                await deviceGenerator.AddDeviceAsync(device.DomainId.ToString(), BusDeviceDesigner.IsConfigured(device)).ConfigureAwait(continueOnCapturedContext: false);
                m_cancel.ThrowIfCancellationRequested();

                UpdateProgress(DEVICE_WEIGHT);

                await deviceGenerator.SetParametersAsync().ConfigureAwait(continueOnCapturedContext: false);
                m_cancel.ThrowIfCancellationRequested();

                UpdateProgress(PARAMS_WEIGHT);

                await deviceGenerator.LinkDatapointsAsync().ConfigureAwait(continueOnCapturedContext: false);
                m_cancel.ThrowIfCancellationRequested();

                UpdateProgress(DATAPOINTS_WEIGHT);
            }
        }

        /// <summary>
        /// Depth-first: a domain is added before its children, so a parent id always exists when a
        /// child refers to it.
        /// </summary>
        private async Task AddDomain(Domain domain, string etsParentId)
        {
            // Panel keeps this default type because it is handled separately below.
            BuildingPartType buildingPartType = default(BuildingPartType);
            bool useDummyRoom = false;

            switch (domain.DomainType)
            {
                case DomainType.Building:
                    buildingPartType = BuildingPartType.Building;
                    // A building or floor that holds devices gets the id "domain-<Id>" and an
                    // extra room carrying its plain Id, so devices attach to that room.
                    useDummyRoom = domain.GetBusDevices(BusType.SMode).Count > 0;
                    break;

                case DomainType.Floor:
                    buildingPartType = BuildingPartType.Floor;
                    useDummyRoom = domain.GetBusDevices(BusType.SMode).Count > 0;
                    break;

                case DomainType.Zone:
                    buildingPartType = BuildingPartType.Room;
                    break;

                case DomainType.SubZone:
                    buildingPartType = BuildingPartType.Room;
                    break;
            }

            string etsDomainId = domain.Id.ToString();
            string nextEtsParentId;
            // Children of a zone reuse the zone's own parent id, so sub-zones become sibling rooms
            // of the zone rather than nested inside it.
            if (domain.DomainType == DomainType.Zone)
            {
                nextEtsParentId = etsParentId;
            }
            else if (useDummyRoom)
            {
                nextEtsParentId = "domain-" + domain.Id;
                etsDomainId = nextEtsParentId;
            }
            else
            {
                nextEtsParentId = domain.Id.ToString();
            }

            if (domain.DomainType == DomainType.Panel)
            {
                var building = m_inst.GetBuildings().First();

                string buildingPartTypeParentId = building.GetBusDevices(BusType.SMode).Count > 0 ? "domain-" + building.Id : building.Id.ToString();
                // E.g. building 1 and panel 12 give room "1-12"; the distribution board inside it
                // takes the panel's plain Id.
                string roomId = building.Id + "-" + domain.Id;
                string name = DomainNamingStrategy.GetName(domain);

                await m_etsProjectManager.AddBuildingPartAsync(roomId, name, BuildingPartType.Room, buildingPartTypeParentId).ConfigureAwait(continueOnCapturedContext: false);
                await m_etsProjectManager.AddBuildingPartAsync(domain.Id.ToString(), name, BuildingPartType.DistributionBoard, roomId).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                string name = DomainNamingStrategy.GetName(domain);

                await m_etsProjectManager.AddBuildingPartAsync(etsDomainId, name, buildingPartType, etsParentId).ConfigureAwait(continueOnCapturedContext: false);

                if (useDummyRoom)
                {
                    await m_etsProjectManager.AddBuildingPartAsync(domain.Id.ToString(), name, BuildingPartType.Room, etsDomainId).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            m_cancel.ThrowIfCancellationRequested();

            UpdateProgress(DOMAIN_WEIGHT);

            // For a panel, nextEtsParentId is its plain Id, so its children go under the
            // distribution board.
            foreach (var child in domain.GetChildren())
            {
                await AddDomain(child, nextEtsParentId).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Only needs the manager from the constructor, so it can be called without running
        /// GenerateAsync.
        /// </summary>
        public async Task<UInt32> GetSupportedDevicesCountAsync()
        {
            uint count = await m_etsProjectManager.GetSupportedDevicesCount().ConfigureAwait(continueOnCapturedContext: false);

            return count;
        }

        private void UpdateProgress(int increment)
        {
            m_currentProgress += increment;

            // Clamped so the report never exceeds 100 if more steps run than the domain count in
            // the total expected.
            if (m_currentProgress >= m_maxProgress)
            {
                m_currentProgress = m_maxProgress;
            }

            if( m_progress != null)
            {
                // E.g. 130 of 380 reports 34, as the cast truncates.
                int p = (int)((double)m_currentProgress / (double)m_maxProgress * 100.0);
                m_progress.Report(p);
            }
        }

        /// <summary>
        /// Relative weights, so setting parameters dominates a device's share of progress.
        /// </summary>
        const int CLEAR_WEIGHT = 10;
        const int DOMAIN_WEIGHT = 2;
        const int DEVICE_WEIGHT = 10;
        const int PARAMS_WEIGHT = 100;
        const int DATAPOINTS_WEIGHT = 10;
    }
}
