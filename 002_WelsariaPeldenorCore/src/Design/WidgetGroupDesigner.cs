/*
 * Creates, compares, collects and migrates the selected widget groups attached to items that
 * implement IWithWidgetGroups. Applying a WidgetGroup definition saves the group first. It then
 * writes a parameter row with its default value for every parameter of every type in the
 * definition. Collection walks a domain's bus devices, their configurable functions and the
 * domain's power devices; the non-strict variant also pulls in the widgets of Panel domains.
 * UpdateWidgetGroups reconciles stored groups against the current definitions, partly through
 * direct SQL on WIDGET_PARAM.
 */
using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    class WidgetGroupActivation
    {
        public SelectedWidgetGroup Swg { get; set; }
        public bool IsActive { get; set; }
    }

    public static class WidgetGroupDesigner
    {
        /// <summary>
        /// Persists the flag immediately.
        /// </summary>
        internal static void SetActive(this SelectedWidgetGroup swg, bool active)
        {
            swg.IsActive = active;
            swg.Save();
        }

        /// <summary>
        /// Only Item is set here; ApplyDefinition fills the rest and saves.
        /// </summary>
        internal static SelectedWidgetGroup CreateWidgetGroup(this Model.IWithWidgetGroups item, WidgetGroup wg)
        {
            var swg = new SelectedWidgetGroup()
            {
                Item = item,
            };

            swg.ApplyDefinition(wg);

            return swg;
        }

        internal static void ApplyDefinition(this SelectedWidgetGroup swg, WidgetGroup wg)
        {
            swg.SupervisionType = wg.SupervisionType;
            swg.WidgetGroupId = wg.Id;
            bool active = false;
            // Only an activated definition sets the default widget type; otherwise WidgetTypeId is
            // left as it was. IsActive is not touched here.
            if (wg.IsActivated)
            {
                active = true;
                if (active)
                {
                    swg.WidgetTypeId = wg.GetDefaultType().Type.Id;
                }
            }

            // Saved before the parameters are created, since they reference this group as Parent.
            swg.Save();

            foreach (var t in wg.Types)
            {
                // Parameters are created for every type of the group, not only the selected one;
                // passing update as false skips the existence check.
                CreateOrUpdateWidgetType(swg, t.Type, false);
            }
        }

        /// <summary>
        /// With update true, a parameter is created only when WIDGET_PARAM has no row for this
        /// group, type and parameter id. New rows start at the parameter's default value, and
        /// existing rows are never changed.
        /// </summary>
        private static void CreateOrUpdateWidgetType(SelectedWidgetGroup swg, WidgetType wt, bool update)
        {
            foreach (var param in wt.Parameters)
            {
                bool create;
                if (update)
                {
                    create = !Db.HasAny($"select * from WIDGET_PARAM where WG_ID = {swg.Id} and WG_TYPE = {Db.Str(wt.Id)} and PRMD_ID = {Db.Str(param.Id)}");
                }
                else
                {
                    create = true;
                }

                if (create)
                {
                    var wgp = new WidgetGroupParameter()
                    {
                        Definition = param,
                        Parent = swg,
                        WidgetTypeId = wt.Id,
                        Value = param.DefaultValue,
                    };

                    wgp.Save();
                }
            }
        }

        private static SelectedWidgetGroup FindWidgetGroup(IEnumerable<SelectedWidgetGroup> swgs, string wgId)
        {
            return swgs.FirstOrDefault(swg => swg.WidgetGroupId == wgId);
        }

        /// <summary>
        /// True when the counts differ, or when an old group has no new group with the same
        /// WidgetGroupId or differs from it by Equals. An extra new group is detected only through
        /// the count.
        /// </summary>
        public static bool HaveGroupsChanged(Model.IWithWidgetGroups withWidgets, SupervisionType svType, IReadOnlyCollection<SelectedWidgetGroup> newSwgs)
        {
            var oldSwgs = withWidgets.GetSelectedWidgetGroups(svType, true);

            if (oldSwgs.Count != newSwgs.Count)
            {
                return true;
            }

            foreach (var oldSwg in oldSwgs)
            {
                var newSwg = FindWidgetGroup(newSwgs, oldSwg.WidgetGroupId);
                if (newSwg == null || !oldSwg.Equals(newSwg))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With recursive set, this domain and every descendant are checked non-strictly and strict
        /// is ignored. Without it, strict decides whether Panel-related widgets count.
        /// </summary>
        public static bool DomainHasWidgets(this Domain dom, SupervisionType svType, bool recursive, bool strict)
        {
            if (recursive)
            {
                if (dom.DomainHasWidgets(svType, false, false))
                {
                    return true;
                }

                foreach(var child in dom.GetChildren())
                {
                    if(child.DomainHasWidgets(svType, true, false))
                    {
                        return true;
                    }
                }
            }
            else
            {
                return dom.GetDomainWidgets(strict, svType).Count > 0;
            }

            return false;
        }

        internal static IReadOnlyCollection<SelectedWidgetGroup> GetInstallationWidgets(this Installation inst, SupervisionType svType = SupervisionType.NONE)
        {
            // Panel domains are skipped here, because GetDomainWidgets passes a Panel's widgets to
            // its parent or to its sole child; Distinct removes any group reached twice.
            return inst.GetAllDomains().Where(d => d.DomainType != DomainType.Panel).SelectMany(d => d.GetDomainWidgets(false, svType)).Distinct().ToList();
        }

        public static IReadOnlyCollection<SelectedWidgetGroup> GetDomainWidgets(this Domain dom, bool strict, SupervisionType svType = SupervisionType.NONE)
        {
            if (strict)
            {
                return dom.GetDomainWidgetsStrict(svType);
            }

            IEnumerable<SelectedWidgetGroup> widgets = dom.GetDomainWidgetsStrict(svType);

            // A Panel child with zero or several children of its own gives its widgets to this
            // domain.
            foreach (var child in dom.GetChildren().Where(d => d.DomainType == DomainType.Panel))
            {
               
                if(child.GetChildren().Count != 1)
                {
                    widgets = widgets.Concat(child.GetDomainWidgetsStrict(svType));
                }
            }

            // A domain that is the only child of a Panel takes the Panel's widgets. Example: for
            // Panel P with sole child R, R lists P's widgets and P's parent skips P, so they
            // appear once.
            if(dom.Parent != null && dom.Parent.DomainType == DomainType.Panel && dom.Parent.GetChildren().Count == 1)
            {
                widgets = widgets.Concat(dom.Parent.GetDomainWidgetsStrict(svType));
            }


            return widgets.ToList();
        }

        /// <summary>
        /// Covers only devices directly in this domain; each bus device contributes its own groups
        /// and those of its configurable functions.
        /// </summary>
        private static IReadOnlyCollection<SelectedWidgetGroup> GetDomainWidgetsStrict(this Domain dom, SupervisionType svType = SupervisionType.NONE)
        {
            var widgets = new List<SelectedWidgetGroup>();

            foreach (var busDev in dom.GetBusDevices())
            {
                CollectValidWidgets(busDev, widgets, svType);
                foreach (var busFunc in busDev.GetConfigurableFunctions())
                {
                    CollectValidWidgets(busFunc, widgets, svType);
                }
            }

            foreach (var powerDev in dom.GetPowerDevices())
            {
                CollectValidWidgets(powerDev, widgets, svType);
            }

            return widgets;
            
        }

        private static void CollectValidWidgets(Model.IWithWidgetGroups withWidgets, ICollection<SelectedWidgetGroup> col, SupervisionType svType)
        {
            // NONE takes every group; any other type keeps only groups of that supervision type
            // that have a widget type chosen.
            foreach (var swg in withWidgets.GetSelectedWidgetGroups(SupervisionType.NONE, true).Where(swg => svType == SupervisionType.NONE || (svType == swg.SupervisionType && swg.WidgetTypeId != null)))
            {
                col.Add(swg);
            }
        }


        /*
        * To assure backward compatibility is kept on peldenor stp file opening, this function should be called after project is opened.
        * It assures new device types have new widget groups and types are ok with definitions 
        * It will look for new widget groups on all swgs
        * The idea is: 
         *  - Delete swgs whose widget group no longer exists
         *  - Reset swgs to the default widget type if their widget type is not valid
         *  - Remove all widget parameters that do not belong to the widget type
         *  - Create missing widget parameters
         *  - After that, look for new widget definitions that are not present on swgs and call creation
        */
        internal static bool UpdateWidgetGroups(Model.IWithWidgetGroups withWidgets, IEnumerable<WidgetGroup> refWgs)
        {
            var existing = withWidgets.GetSelectedWidgetGroups(SupervisionType.NONE, false);

            foreach (var swg in existing)
            {
                // A group whose definition no longer resolves is deleted and gets no further
                // handling.
                if (swg.WidgetGroup == null)
                {
                    swg.Delete();
                    continue;
                }

                if (swg.WidgetTypeId != null)
                {
                    //invalid widget type
                    if (swg.WidgetGroup.Def.Types.FirstOrDefault(wgt => wgt.Type.Id == swg.WidgetTypeId) == null)
                    {
                        swg.WidgetTypeId = swg.WidgetGroup.Def.GetDefaultType().Type.Id;
                        swg.Save();
                    }
                }

                var validTypes = string.Join(",", swg.WidgetGroup.Def.Types.Select(wgt => Db.Str(wgt.Type.Id)));
                // When the definition has no types the delete is skipped, so an empty IN list
                // never reaches SQL and no parameters are removed.
                if (validTypes.Length > 0)
                {
                    Db.Exec($"delete from WIDGET_PARAM where WG_ID = {swg.Id} and WG_TYPE not in ({validTypes})");
                }

                // Creates only the parameters that are missing for each valid type.
                foreach (var wt in swg.WidgetGroup.Def.Types)
                {
                    CreateOrUpdateWidgetType(swg, wt.Type, true);
                }
            }

            // Only additions count toward the result; deletions, type resets and parameter changes
            // still return false.
            bool added = false;

            foreach (var refWg in refWgs)
            {
                if (FindWidgetGroup(existing, refWg.Id) == null)
                {
                    withWidgets.CreateWidgetGroup(refWg);
                    added = true;
                }
            }

            return added;
        }
    }
}
