/*
 * Presents one selected widget group to the controller: name, type, systems and domain are read
 * from the source group, and Objects maps datapoint supervision ids to group address numbers.
 */
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    public class ControllerWidget
    {
        /// <summary>
        /// Bus devices give their own domain, functions their device's; any other item kind is cast
        /// to PowerDevice.
        /// </summary>
        public Domain Domain
        {
            get
            {
                if (Source.ItemType == WidgetGroupItemType.BusDevice)
                    return ((BusDevice)Source.Item).Domain;

                if (Source.ItemType == WidgetGroupItemType.BusFunction)
                    return ((BusFunction)Source.Item).Device.Domain;

                return ((PowerDevice)Source.Item).Domain;
            }
        }
        public string Name => Source.FinalName;
        public string Type => Source.WidgetType.SupervisionId;
        public string Systems => Source.WidgetType.Systems;
        public IDictionary<string, int> Objects { get; }

        public SelectedWidgetGroup Source { get; }

        internal ControllerWidget(SelectedWidgetGroup source, IDictionary<string, int> objects)
        {
            Source = source;
            Objects = objects;
        }

        public override string ToString()
        {
            var strObjects = string.Join(", ", Objects.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            // Reads Domain.Name, so a source without a domain fails here.
            return $"{nameof(ControllerWidget)}: Type={Type}, Domain={Domain.Name}, Name={Name}, Objects=[{strObjects}]";
        }
    }
}
