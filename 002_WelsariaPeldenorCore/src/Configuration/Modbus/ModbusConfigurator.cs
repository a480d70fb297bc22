/*
 * Fills placeholders in a bus device's localized instruction texts to produce readable
 * descriptions. The constructor builds the lookups once. It indexes the device's instructions by
 * id, picks the instruction that carries the address placeholder, and pairs instructions with the
 * device and channel parameters they describe. GetInstructionDescription then substitutes values
 * from those lookups. ApplySuccess and ApplyFailure record the outcome as the device's bus state.
 */
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Modbus
{
	public class ModbusConfigurator
	{
		private BusDevice m_device;
		private IEnumerable<BusFunction> m_functions;
		private IDictionary<string, BusParameter> m_parameterInstructions;
		private Instruction m_addressInstruction;

		public ModbusConfigurator(BusDevice device)
		{
			m_device = device;
			m_functions = m_device.GetFunctions().Cast<BusFunction>();
			var instructionsDict = m_device.GetInstructions().ToDictionary(i => i.Id);
			// This is the first Localize instruction whose description contains the address
			// placeholder; it stays null when none does, and then no address substitution ever
			// happens.
			m_addressInstruction = instructionsDict.Values.FirstOrDefault(
				i => (i.Type == InstructionType.Localize
					&& LocalizationManager.Description(i) != null
					&& LocalizationManager.Description(i).Contains("%address%"))
				);
			m_parameterInstructions = new Dictionary<string, BusParameter>();
			foreach (var param in m_device.GetParameters(true))
			{
				// A device-level parameter matches the instruction whose id equals its definition
				// id; Dictionary.Add throws if two parameters map to the same instruction id.
				if (instructionsDict.TryGetValue(param.DefinitionId, out Instruction instr))
				{
					m_parameterInstructions.Add(instr.Id, param);
				}
			}
			foreach (var func in m_functions)
			{
				foreach (var param in func.GetParameters(true))
				{
					// Channel parameters are looked up with the key "channelId-definitionId", so
					// channel C1 with definition P7 looks up "C1-P7".
					if (instructionsDict.TryGetValue(func.Channel.Id + "-" + param.DefinitionId, out Instruction instr))
					{
						m_parameterInstructions.Add(instr.Id, param);
					}
				}
			}
		}

		public string GetInstructionDescription(Instruction instruction)
		{
			var description = LocalizationManager.Description(instruction);
			if (m_addressInstruction?.Id == instruction.Id)
			{
				description = description.Replace("%address%", ModbusDeviceDesigner.GetAddress(m_device).GetValueOrDefault().ToString());
			}
			else if (description != null && m_parameterInstructions.TryGetValue(instruction.Id, out BusParameter param))
			{
				// For list-typed parameters the stored value is shown as the matching item's
				// localized label; if any link in this chain is null, the raw value is used
				// instead.
				var listItem = param.Definition.Type?.ListParameter?.Items?.FirstOrDefault(i => i.Value == param.Value);
				string value;
				if (listItem == null)
				{
					value = param.Value;
				}
				else
				{
					value = LocalizationManager.Label(listItem);
				}
				description = description.Replace(
					"%label%", LocalizationManager.Label(param.Definition)
					).Replace(
					"%value%", value);
			}
			return description;
		}

		public void ApplySuccess()
		{
			BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Configured, false);
		}

		public void ApplyFailure()
		{
			BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Unconfigured, false);
		}
	}
}
