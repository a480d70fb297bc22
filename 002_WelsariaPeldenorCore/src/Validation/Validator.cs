/*
 * Builds the validation tree for an installation in the constructor. The tree covers domains from
 * each building down through its child domains, the devices in each domain, one input per
 * qualifying device function, and the outputs of each input taken from its link. Empty levels are
 * dropped, so a domain appears only if one of its devices has an input with at least one output.
 * The static helpers resolve a function's bus function and validation widget type and fold many
 * states into one; the Validable* classes use them.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Validation
{

    public class Validator
    {
        private List<ValidableDomain> m_domains;

        public IEnumerable<ValidableDomain> Domains => m_domains;

        public Validator(Model.Installation installation)
        {
            BuildValidation(installation);
        }

        private void BuildValidation(Model.Installation installation)
        {
            // Each link's members are read once here, so BuildInput can search them for every
            // function without querying the links again.
            var links = new Dictionary<Link, IEnumerable<AbstractLinkMember>>();
            foreach (var link in installation.GetLinks())
            {
                links[link] = link.GetMembers();
            }
            m_domains = new List<ValidableDomain>();
            // Domains go into one flat list in depth-first order, with each parent added before
            // its children.
            foreach (var building in installation.GetBuildings())
            {
                BuildDomain(building, links);
            }
        }

        private void BuildDomain(Domain domain, IReadOnlyDictionary<Link, IEnumerable<AbstractLinkMember>> links)
        {
            var devices = new List<ValidableDevice>();
            foreach (var device in domain.GetDevices())
            {
                var validableDevice = BuildDevice(device, links);
                if (validableDevice != null)
                {
                    devices.Add(validableDevice);
                }
            }
            if (devices.Count > 0)
            {
                m_domains.Add(new ValidableDomain(domain, devices));
            }
            foreach (var child in domain.GetChildren())
            {
                BuildDomain(child, links);
            }
        }

        private ValidableDevice BuildDevice(AbstractDevice device, IReadOnlyDictionary<Link, IEnumerable<AbstractLinkMember>> links)
        {
            var inputs = new List<ValidableInput>();
            foreach (var func in device.GetFunctions())
            {
                var input = BuildInput(func, links);
                if (input != null)
                {
                    inputs.Add(input);
                }
            }
            if (inputs.Count > 0)
            {
                return new ValidableDevice(device, inputs);
            }
            return null;
        }

        private ValidableInput BuildInput(IFunction function, IReadOnlyDictionary<Link, IEnumerable<AbstractLinkMember>> links)
        {
            // Actuator functions never become inputs.
            if (function.Direction == FunctionDirection.Actuator)
            {
                return null;
            }
            // Only the first link that lists this function as an Input member is used. If no link
            // does, FirstOrDefault returns a default pair whose Key is null.
            var link = links.Where(kvp => kvp.Value.Any(member => member.FunctionId == function.Id && member.Direction == LinkMemberDirection.Input)).FirstOrDefault();
            if (link.Key != null)
            {
                // Every member of the link not marked Input becomes a new ValidableOutput. An
                // output shared by two inputs therefore gets a separate object, with its own
                // states, under each input.
                var outputs = link.Value.Where(m => m.Direction != LinkMemberDirection.Input).Select(m => new ValidableOutput(m.Function)).ToList();
                if (outputs.Count > 0)
                {
                    return new ValidableInput(function, outputs) { Link = link.Key };
                }
            }
            return null;
        }

        internal static BusFunction GetValidationBusFunction(IFunction func)
        {
            switch (func.FunctionType)
            {
                // A power function is validated through its first connected function, cast to
                // BusFunction. If there is no connected function, the result is null.
                case FunctionType.Power:
                    return (BusFunction)func.GetConnectedFunctions().FirstOrDefault();
                case FunctionType.Bus:
                    return (BusFunction)func;
                default:
                    return null;
            }
        }

        internal static WidgetGroupType GetWidgetGroupType(IFunction func)
        {
            if (func is IWithWidgetGroups)
            {
                // Takes the first widget group selected for Validation, then the type in its
                // definition whose Id equals the selected widget type id. No selection or no
                // matching type gives null.
                var swg = (func as IWithWidgetGroups).GetSelectedWidgetGroups(SupervisionType.Validation, true).FirstOrDefault();
                if (swg == null)
                {
                    return null;
                }
                return swg.WidgetGroup.Def.Types.FirstOrDefault(wgt => wgt.Type.Id == swg.WidgetTypeId);
            }
            return null;
        }

        /// <summary>
        /// Invalid wins at once, then Untested, otherwise Validated, and an empty sequence gives
        /// Validated. For example, {Validated, Untested, Validated} gives Untested, and {Untested,
        /// Invalid} stops at Invalid. Any other state leaves the result unchanged.
        /// </summary>
        internal static FunctionState GetAggregatedState(IEnumerable<FunctionState> states)
        {
            var agg = FunctionState.Validated;
            foreach (var state in states)
            {
                switch (state)
                {
                    case FunctionState.Untested:
                        agg = FunctionState.Untested;
                        break;
                    case FunctionState.Invalid:
                        return FunctionState.Invalid;
                }
            }
            return agg;
        }
    }
}
