/*
 * Edits C-Bus network and device addressing in the database. Each edit runs in one transaction
 * that is rolled back and rethrown on failure. Changing a network address, a device's network or
 * address, or a serial number marks the affected bus devices Unconfigured in that same
 * transaction. The address lookups query CBUS_DEVICE over all networks.
 */
using System;
using System.Linq;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.Products;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
	public static class CBusDesigner
	{
		public static void SetAddress(this CBusNetwork network, int address)
		{
			// Same address is a no-op, so device bus states are left untouched.
			if (network.Address != address)
			{
				Db.BeginTrans();
				try
				{
					network.Address = address;
					network.Save();

					// unconfigured shall apply since links depend on it

					foreach (BusDevice dev in network.Installation.GetBusDevices(BusType.CBus)
							.Where(d => ((CBusDevice)d.PhysicalDevice).NetworkId == network.Id))
						BusDeviceDesigner.SetBusState(dev, BusDeviceBusState.Unconfigured);
					
					Db.CommitTrans();
				}
				catch (Exception)
				{
					Db.RollbackTrans();
					throw;
				}
			}
		}
	
		public static int CheckDeviceAddressFree(BusDevice dev, int address)
		{
			// Looks up another device already holding this address; dev itself is excluded so its
			// current address does not count as taken.
			return Db.IntScalar($"select DEV_ID from CBUS_DEVICE where CDEV_ADDRESS = {address} and DEV_ID <> {dev.Id}");
		}
	
		public static int GetFreeDeviceAddress()
		{
			int address = 0;
			using (ForwardRecordset rs = Db.Forward("select distinct CDEV_ADDRESS from CBUS_DEVICE where CDEV_ADDRESS is not null order by CDEV_ADDRESS", false))
			{
				// Walks 0..254 against the sorted distinct addresses and returns the first gap,
				// e.g. stored 0,1,3 gives 0 and 1 matched, then 2 differs from 3, so 2.
				for (int i = 0; i <= 254; i++)
					if (!rs.EOF)
					{
						if (i == rs.Int("CDEV_ADDRESS"))
							rs.MoveNext();
						else
						{
							address = i;
							break;
						}
					}
					else
					{
						address = i > 254 ? 255 : i;
						break;
					}
			}

			return address;
		}

		public static void UpdateAddress(BusDevice dev, int address)
		{
			CBusDevice device = (CBusDevice)dev.PhysicalDevice;
			UpdateAddress(dev, device.NetworkId, address);
		}

		public static void UpdateAddress(BusDevice dev, CBusNetwork network, int address)
        {
            UpdateAddress(dev, network.Id, address);
        }

		internal static void UpdateAddress(BusDevice dev, int networkId, int address)
		{
			Db.BeginTrans();
			try
			{
				CBusDevice device = (CBusDevice)dev.PhysicalDevice;
				// Bus state is reset only when network or address really changes, so re-saving
				// identical values keeps the device configured.
				if (networkId != device.NetworkId || address != device.Address)
					BusDeviceDesigner.SetBusState(dev, BusDeviceBusState.Unconfigured);

				device.NetworkId = networkId;
				device.Address = address;
				device.Save();
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		public static void UpdateSerialNumber(BusDevice dev, String sn)
		{
			Db.BeginTrans();
			try
			{
				CBusDevice device = (CBusDevice)dev.PhysicalDevice;
				if (sn != device.SerialNumber)
					BusDeviceDesigner.SetBusState(dev, BusDeviceBusState.Unconfigured);
				device.SerialNumber = sn;
				device.Save();
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		public static int? GetAddress(BusDevice device)
		{
			CBusDevice d = (CBusDevice)device.PhysicalDevice;
			return d.Address;
		}
	}
}
