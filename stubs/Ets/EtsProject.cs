// Stand-in for the ETS engine (it is not the real engine): the one ETS project of the machine,
// which every EtsProjectManager works on. It keeps what it is given: building parts, and devices
// with their parameters and datapoint links, as plain data.
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Configuration.Ets;

namespace Ets
{
    public class EtsProject
    {
        public class BuildingPart
        {
            public string Id, Name, ParentId;
            public BuildingPartType Type;
        }

        public class Device
        {
            public string Id, H2p, OrderNumber, Name, MediumType, BuildingPart;
            public int LineAddress, IndividualAddress;
            public byte[] SerialNumber;
            public bool ConfigurationLoaded;
            /// <summary>Parameter values by Sid, as last set</summary>
            public Dictionary<string, string> Parameters = new Dictionary<string, string>();
            public List<Link> Links = new List<Link>();
        }

        public class Link
        {
            public int Sid, GroupAddress;
            public bool IsSending, IsTransmit;
            public string GroupAddressName;
        }

        public Dictionary<string, BuildingPart> BuildingParts { get; } = new Dictionary<string, BuildingPart>();
        public Dictionary<string, Device> Devices { get; } = new Dictionary<string, Device>();
        public string FallbackConnection { get; set; }

        // The last download or unload
        public DownloadTerminationState TerminationState { get; set; }
        public string TerminationMessage { get; set; }
        public int Progress { get; set; }

        public void Clear()
        {
            BuildingParts.Clear();
            Devices.Clear();
            TerminationState = DownloadTerminationState.NotEnded;
            TerminationMessage = null;
            Progress = 0;
        }
    }
}
