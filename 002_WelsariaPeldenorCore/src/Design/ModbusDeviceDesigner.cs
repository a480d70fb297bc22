using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
	public static class ModbusDeviceDesigner
	{
		// Returns the device's ID or 0 if no device has the specified modbus address
		public static int CheckAddressFree(BusDevice dev, int address)
		{
			// The device itself is excluded, so keeping its own address reports free.
			return Db.IntScalar("select DEV_ID from MODBUS_DEVICE where MBDEV_ADDRESS = " + address + " and DEV_ID <> " + dev.Id, 0);
		}

		// Retorna 0 if all addresses are used
		public static int GetFreeAddress()
		{
			// Walks 1..247 in step with the sorted distinct addresses; the first gap wins. If all
			// 247 are taken the loop ends with result 0.
			int result = 0;
			using (var rs = Db.Forward("select distinct MBDEV_ADDRESS from MODBUS_DEVICE where MBDEV_ADDRESS is not null order by MBDEV_ADDRESS", false))
			{
				for (int address = 1; address <= 247; address++)
				{
					if (!rs.EOF)
					{
						// Addresses outside 1..247 in the table never match, so they do not block
						// a gap below them.
						if (address == rs.Int("MBDEV_ADDRESS", 0))
						{
							rs.MoveNext();
							continue;
						}
						result = address;
						break;
					}
					else
					{
						// address never exceeds 247 here, so this always returns the current
						// address.
						result = (address > 247) ? 0 : address;
						break;
					}
				}
			}
			return result;
		}

		public static void UpdateAddress(BusDevice dev, int address)
		{
			Db.BeginTrans();
			try
			{
				ModbusDevice mb = (ModbusDevice)dev.PhysicalDevice;
				if (address != mb.Address)
				{
					// A changed address marks the device unconfigured so it is downloaded again;
					// an unchanged one keeps its state.
					dev.SetCommState(BusDeviceCommState.Unconfigured, false);
				}
				mb.Address = address;
				mb.Save();
				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		/// <summary>
		/// Gets the Modbus address of the device
		/// </summary>
		public static int? GetAddress(BusDevice device)
		{
			ModbusDevice dev = (ModbusDevice)device.PhysicalDevice;
			return dev.Address;
		}

		/// <summary>
		/// Gets the baud rate of the device. An exception is thrown when device is null or is not a modbus device.
		/// </summary>
		public static int GetBaudRate(BusDevice device)
		{
			string value = device.GetParameterValue("baud-rate");
			int rate;
			// A missing or non-numeric value leaves rate at 0.
			int.TryParse(value, out rate);
			return rate;
		}

		/// <summary>
		/// Gets the parity of the device. An exception is thrown when device is null or is not a modbus device.
		/// </summary>
		public static string GetParity(BusDevice device)
		{
			string value = device.GetParameterValue("parity");
			return value;
		}

		/// <summary>
		/// Gets the duplex of the device. An exception is thrown when device is null or is not a modbus device.
		/// </summary>
		public static string GetDuplex(BusDevice device)
		{
			string value = device.GetParameterValue("duplex");
			return value;
		}
		
		// Returns the best common baud rate supported by all modbus devices in the installation, 
		// or zero if there is no such common baud rate.
		public static int FindBestBaudRate(Installation installation)
		{
			return FindBestSupported(
				installation,
				dev => ((ModbusProduct)dev.Product.Extension).SupportedBaudRates,
				value => value);
		}

		// Returns the best common parity supported by all modbus devices in the installation, 
		// or null if there is no such common parity.
		public static string FindBestParity(Installation installation)
		{
			return FindBestSupported(
				installation,
				dev => ((ModbusProduct)dev.Product.Extension).SupportedParities,
				value =>
				{
					switch (value)
					{
						case "even":
							return 4;
						case "odd":
							return 3;
						case "none1":
							return 2;
						case "none2":
							return 1;
						default:
							return 0;
					}
				});
		}

		// Returns the best common duplex supported by all modbus devices in the installation, 
		// or null if there is no such common duplex.
		public static string FindBestDuplex(Installation installation)
		{
			return FindBestSupported(
				installation,
				dev => ((ModbusProduct)dev.Product.Extension).SupportedDuplex,
				value =>
				{
					switch (value)
					{
						case "half":
							return 2;
						case "full":
							return 1;
						default:
							return 0;
					}
				});
		}

		/// <remarks>
		/// The algorithm is not fully generic: the actual usages all assume there is at least one device in the installation,
		/// so this case is not tested explicitly.
		/// Among all abovementioned values supported by all devices, pick up the one with greatest score. 
		/// When there are many ones with the same (greatest) score, pick up any one of them.
		/// </remarks>
		/// <returns>
		/// The default value if no one is supported by all modbus devices, or the best match value.
		/// </returns>
		private static TValue FindBestSupported<TValue>(Installation installation, Func<BusDevice, IEnumerable<TValue>> supportedList, Func<TValue, int> scoring)
		{

			// Counts, for each value, the devices that list it; a device listing a value twice
			// would be counted twice.
			var dic = new Dictionary<TValue, List<BusDevice>>();
			var devices = installation.GetBusDevices(BusType.Modbus);
			foreach (var device in devices)
			{
				foreach (var value in supportedList(device))
				{
					List<BusDevice> list;
					if (!dic.TryGetValue(value, out list))
					{
						list = new List<BusDevice>();
						dic[value] = list;
					}
					list.Add(device);
				}
			}
			//
			// Format of dic:
			//
			// value0:  [dev0, dev1, dev2, ...] 
			// value1:  [dev1, dev3, ...] 
			// value2:  [dev1, dev2, ...] 
			// value3:  [dev2, dev3, ...] 
			//
			// Please note each list contains only distinct devices, because we have checked the device's supported list is distinct.
			// So a count equal to the modbus-devices-count indicates all devices support it.
			//
			int bestScore = 0;
			TValue bestValue = default(TValue);
			int deviceCount = devices.Count;
			foreach (var value in dic)
			{
				int score = scoring(value.Key);
				// Only values listed by every device qualify; with no devices every listed value
				// qualifies but none exist, so default is returned.
				if ((value.Value.Count == deviceCount) && (score > bestScore))
				{
					bestScore = score;
					bestValue = value.Key;
				}
			}
			return bestValue;
		}

		/// <summary>
		/// Applies the baud rate to all modbus devices in the installation
		/// </summary>
		public static void ApplyBaudRate(Installation installation, int rate)
		{
			ApplyParameterValue(installation, "baud-rate", rate.ToString());
		}

		/// <summary>
		/// Applies the parity to all modbus devices in the installation
		/// </summary>
		public static void ApplyParity(Installation installation, string parity)
		{
			ApplyParameterValue(installation, "parity", parity);
		}

		/// <summary>
		/// Applies the duplex to all modbus devices in the installation
		/// </summary>
		public static void ApplyDuplex(Installation installation, string duplex)
		{
			ApplyParameterValue(installation, "duplex", duplex);
		}

		private static void ApplyParameterValue(Installation installation, string paramId, string value)
		{
			var devices = installation.GetBusDevices(BusType.Modbus);
			foreach (var dev in devices)
			{
				BusParameter bpar = dev.GetParameter(paramId, false);
				if (bpar != null)
				{
					// Devices lacking the parameter are skipped silently.
					bpar.ModifyParameter(value, true);
				}
			}
		}

		internal static int GetDatapointValueSendDelta(this BusFunction func, Datapoint datapoint)
		{
			// A stored non-numeric value throws in int.Parse; a missing one gives 0.
			string value = func.GetParameterValue(datapoint.Id + "-value-send-delta");
			if (value != null)
			{
				return int.Parse(value);
			}
			return 0;
		}
	}
}
