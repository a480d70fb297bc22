/*
 * Builds localized text for a Modbus device's configuration instructions and records the
 * configuration outcome on the device. The constructor indexes the device's instructions by id,
 * keeps the one whose description holds the %address% placeholder, and maps instruction ids to the
 * device and channel parameters they describe. GetInstructionDescription then fills the
 * placeholders from that state. ApplySuccess and ApplyFailure only set the device bus state,
 * without applying rules.
 */
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Modbus
{
    /// <summary>
    /// Configurator for Modbus devices
    /// </summary>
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
            // ToDictionary throws if two instructions share an id.
            IDictionary<string, Instruction> instructions = m_device.GetInstructions().ToDictionary((Instruction i) => i.Id);
            // The first matching Localize instruction is kept, or null if none matches;
            // GetInstructionDescription guards that case with ?.
            m_addressInstruction = instructions.Values.FirstOrDefault((Instruction i) => i.Type == InstructionType.Localize && LocalizationManager.Description(i) != null && LocalizationManager.Description(i).Contains("%address%"));
            m_parameterInstructions = new Dictionary<string, BusParameter>();
            foreach (BusParameter deviceParameter in m_device.GetParameters(first: true))
            {
                if (instructions.TryGetValue(deviceParameter.DefinitionId, out Instruction value))
                {
                    // Dictionary.Add throws if a second parameter maps to the same instruction id.
                    m_parameterInstructions.Add(value.Id, deviceParameter);
                }
            }
            foreach (BusFunction function in m_functions)
            {
                foreach (BusParameter parameter in function.GetParameters(first: true))
                {
                    // Channel parameters are looked up under "channelId-definitionId", while
                    // device-level parameters use the bare definition id.
                    if (instructions.TryGetValue(function.Channel.Id + "-" + parameter.DefinitionId, out Instruction value2))
                    {
                        m_parameterInstructions.Add(value2.Id, parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Get the description of an instruction in the current context
        /// </summary>
        /// <param name="instruction">The instruction asset</param>
        /// <returns>The string description</returns>
        public string GetInstructionDescription(Instruction instruction)
        {
            string text = LocalizationManager.Description(instruction);
            if (m_addressInstruction?.Id == instruction.Id)
            {
                // When the device has no address, GetValueOrDefault yields the type's default
                // value, which then fills the placeholder.
                text = text.Replace("%address%", ModbusDeviceDesigner.GetAddress(m_device).GetValueOrDefault().ToString());
            }
            else if (text != null && m_parameterInstructions.TryGetValue(instruction.Id, out BusParameter param))
            {
                // For a list-type parameter, the stored value is matched to a list item so that
                // the item's label is shown instead of the raw value; otherwise, or if no item
                // matches, the raw value is used.
                ListItem listItem = param.Definition.Type?.ListParameter?.Items?.FirstOrDefault((ListItem i) => i.Value == param.Value);
                string newValue = listItem != null ? LocalizationManager.Label(listItem) : param.Value;
                text = text.Replace("%label%", LocalizationManager.Label(param.Definition)).Replace("%value%", newValue);
            }
            return text;
        }

        /// <summary>
        /// Apply the result after a successfull configuration
        /// </summary>
        public void ApplySuccess()
        {
            BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Configured, applyRules: false);
        }

        /// <summary>
        /// Apply the result after an unsuccessfull configuration
        /// </summary>
        public void ApplyFailure()
        {
            BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Unconfigured, applyRules: false);
        }
    }
}
