/*
 * Works out which parameters, attributes, sections, datapoints, widget groups, instructions and
 * functions of one bus or power device are active, using an in-memory copy of the device's stored
 * state, and writes the result back in one database transaction. The constructor wraps the device
 * in an adapter and loads that copy. Callers then report changed parameters through
 * AddUpdatedParameter, which puts them in a work queue. ComputeActivation empties the queue,
 * working on channels first; it re-evaluates each item's condition against the current parameter
 * values and queues the items that depend on any item whose state changed. Commit persists the
 * outcome, and the three events report a function about to be deactivated, a finished pass and a
 * cancelled pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Holds one activation record per device item, keyed by that item's product key, plus two
    /// pending-work queues. It is built for a single device and must be committed before any new
    /// computation can be read back from the database.
    /// </summary>
    public class ActivationProcessor
    {
        /// <summary>
        /// Working values and activity of every device-level and function-level parameter, keyed by
        /// ProductParameter.Key; ResolveCondition reads its criteria from here.
        /// </summary>
        private Dictionary<string, ProcessingParameter> m_procParams = new Dictionary<string, ProcessingParameter>();
        private Dictionary<string, AttributeActivation> m_attributes = new Dictionary<string, AttributeActivation>();
        private Dictionary<string, DatapointActivation> m_datapoints = new Dictionary<string, DatapointActivation>();
        private Dictionary<string, SectionActivation> m_sections = new Dictionary<string, SectionActivation>();
        private Dictionary<string, FunctionActivation> m_functions = new Dictionary<string, FunctionActivation>();
        private Dictionary<string, WidgetGroupActivation> m_widgetGroups = new Dictionary<string, WidgetGroupActivation>();
        private Dictionary<string, InstructionActivation> m_instructions = new Dictionary<string, InstructionActivation>();
        /// <summary>
        /// Pending non-channel items keyed by GetImpactedKey. Because this is a dictionary, queuing
        /// the same item twice only overwrites the entry, so each item waits in the queue at most
        /// once.
        /// </summary>
        private Dictionary<string, object> m_impactedStack = new Dictionary<string, object>();
        /// <summary>
        /// Pending channels, kept apart so ComputeActivation can settle function activity before it
        /// evaluates items that belong to those functions.
        /// </summary>
        private Dictionary<string, object> m_impactedChannelStack = new Dictionary<string, object>();

        private IActivableDevice m_device;

        public event EventHandler<FunctionDeactivatingEventArgs> FunctionDeactivating;
        public event EventHandler<EventArgs> ComputationPerformed;
        public event EventHandler<EventArgs> ComputationCancelled;

        public IReadOnlyDictionary<string, ProcessingParameter> ProcessingParameters { get { return m_procParams; } }

        public ActivationProcessor(BusDevice dev) : this(new BusDeviceAdapter(dev)) { }
        public ActivationProcessor(PowerDevice dev) : this(new PowerDeviceAdapter(dev)) { }
        /// <summary>
        /// Each Add throws if two parameters share a key, so device-level and function-level
        /// parameter keys must all be distinct. None of the Init methods read m_functions, so it is
        /// safe to fill it last; it only has to be ready before ResolveCondition runs.
        /// </summary>
        private ActivationProcessor(IActivableDevice dev)
        {
            m_device = dev;
            m_procParams = new Dictionary<string, ProcessingParameter>();
            foreach (var p in m_device.GetAllParameters())
            {
                var pp = new ProcessingParameter(p);
                m_procParams.Add(p.ProductParameter.Key, pp);
            }
            foreach (var f in m_device.GetAllFunctions())
            {
                foreach (var p in f.Function.GetParameters(false))
                {
                    var pp = new ProcessingParameter(p);
                    m_procParams.Add(p.ProductParameter.Key, pp);
                }
            }

            InitInstructions();
            InitWidgetGroups();
            InitDatapoints();
            InitSections();
            InitAttributes();
            InitFunctions();
        }

        public ProcessingParameter GetProcessingParameter(BusParameter param)
        {
            // The dictionary indexer throws KeyNotFoundException for a parameter the device does
            // not have, unlike the string overload below.
            return m_procParams[param.ProductParameter.Key];
        }

        public ProcessingParameter GetProcessingParameter(string channelId, string paramId)
        {
            // Null for a parameter the device does not have, as its callers test.
            m_procParams.TryGetValue(ProductParameter.BuildKey(paramId, channelId), out var param);
            return param;
        }

        public bool AddUpdatedParameter(ProcessingParameter param, bool computeActivation = true)
        {
            // Short-circuit order matters: the pass runs only if the parameter was queued and
            // computeActivation is true. The result is true only when both hold and the pass
            // completes, so with computeActivation false this returns false even though the
            // parameter now waits in the queue for a later ComputeActivation.
            return AddUpdatedParameter(param.Parameter.ProductParameter) && computeActivation && ComputeActivation();
        }
        internal bool AddUpdatedParameter(ProductParameter param)
        {
            return AddUpdatedParameter(param, false);
        }
        /// <summary>
        /// A parameter with no activation, no affectations and no dependents cannot change
        /// anything, so it is queued only when firstTime forces it, as FillFirstActivation does.
        /// </summary>
        private bool AddUpdatedParameter(ProductParameter param, bool firstTime)
        {
            if (firstTime || param.Activation != null || param.Affectations.Count > 0 || param.Activateds != null || param.Affecteds != null)
            {
                AddImpacted(GetImpactedKey(param), param);
                return true;
            }
            return false;
        }

        // to know if functions have been activated/deactivated
        public bool HasFunctionActivationsChanged { get; private set; } = false;
        /// <summary>
        /// Compares the computed activity of each function with the activity it has in the stored
        /// function object, so the result is true as soon as any function differs before Commit.
        /// </summary>
        public bool HasDeviceCompositionChanged()
        {
            foreach (var fa in m_functions.Values)
            {
                if (fa.IsActive != fa.Function.IsActive)
                    return true;
            }
            return false;
        }

        public bool IsFunctionActive(BusFunction func)
        {
            // Functions are keyed by their channel Id, matching InitFunctions.
            return m_functions[func.Channel.Id].IsActive;
        }

        public IEnumerable<IFunction> GetActiveFunctions()
        {
            return m_functions.Values.Where(f => f.IsActive).Select(f => f.Function.Function).ToList();
        }

        public bool IsSectionActive(Section section)
        {
            // A null channel builds the key of a product-level section; the overload below builds
            // the key of a section within one function.
            return m_sections[ProductSection.BuildKey(section, null)].IsActive;
        }
        public bool IsSectionActive(Section section, BusFunction func)
        {
            return m_sections[ProductSection.BuildKey(section, func.Channel)].IsActive;
        }

        public bool IsWidgetGroupActive(string key)
        {
            var wga = m_widgetGroups[key];
            return wga.IsActive;
        }

        /// <summary>
        /// Rebuilds the function records from the stored activity, so any function activity
        /// computed but not yet committed is discarded.
        /// </summary>
        public void RefreshFunctions()
        {
            InitFunctions();
        }

        #region AddUpdatedsProduct

        /// <summary>
        /// Each Add method queues an item only when it has an activation condition, because an item
        /// without one keeps the same state; firstTime overrides this so a full recompute covers
        /// every item.
        /// </summary>
        private void AddChannel(Channel channel, bool firstTime = false)
        {
            if (firstTime || channel.Activation != null)
            {
                AddImpacted(GetImpactedKey(channel), channel);
            }
        }
        private void AddAttribute(ProductAttribute attr, bool firstTime = false)
        {
            if (firstTime || attr.Activation != null)
            {
                AddImpacted(GetImpactedKey(attr), attr);
            }
        }
        private void AddSection(ProductSection section, bool firstTime = false)
        {
            if (firstTime || section.Activation != null)
            {
                AddImpacted(GetImpactedKey(section), section);
            }
        }
        private void AddDatapoint(ProductDatapoint dp, bool firstTime = false)
        {
            if (firstTime || dp.Def.Activation != null)
            {
                AddImpacted(GetImpactedKey(dp), dp);
            }
        }
        private void AddWidgetGroup(ProductWidgetGroup wg, bool firstTime = false)
        {
            if (firstTime || wg.Def.Activation != null)
            {
                AddImpacted(GetImpactedKey(wg), wg);
            }
        }
        private void AddInstruction(ProductInstruction inst, bool firstTime = false)
        {
            if (firstTime || inst.Def.Activation != null)
            {
                AddImpacted(GetImpactedKey(inst), inst);
            }
        }

        /// <summary>
        /// Routes channels to their own queue and everything else to the shared one, overwriting
        /// any pending entry with the same key.
        /// </summary>
        private void AddImpacted(string key, object obj)
        {
            (obj is Channel ? m_impactedChannelStack : m_impactedStack)[key] = obj;
        }
        #endregion AddUpdatedsProduct

        /// <summary>
        /// Passing changesOnly as false first queues every item of the product, so the whole device
        /// is re-evaluated. With nothing queued, the pass is reported as cancelled and returns
        /// false.
        /// </summary>
        public bool ComputeActivation(bool changesOnly = true)
        {
            if (!changesOnly)
                FillFirstActivation();
            if (m_impactedStack.Count == 0 && m_impactedChannelStack.Count == 0) return CancelComputation();

            // Lets the deactivation prompt be raised at most once per pass: after the first
            // deactivation that is not cancelled, later deactivations go through without raising
            // the event.
            var fnDeactivatingUICancelled = false;
            HasFunctionActivationsChanged = false;
            while (m_impactedStack.Count > 0 || m_impactedChannelStack.Count > 0)
            {
                // Any pending channel is taken before any other item. A parameter change that
                // queues a channel therefore has that function's activity settled before the next
                // dependent item is evaluated. Within one queue, the item taken is the one
                // Enumerable.First returns.
                var kv = (m_impactedChannelStack.Count > 0 ? m_impactedChannelStack : m_impactedStack).First();
                var impacted = kv.Value;
                if (impacted is ProductParameter)
                {
                    var pp = impacted as ProductParameter;
                    var processingParam = m_procParams[pp.Key];
                    var oldIsActive = processingParam.IsActive;
                    // Third-party products make every item active regardless of its condition.
                    // Otherwise the condition is resolved, and it is false whenever the item's
                    // function is inactive.
                    processingParam.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(pp.Activation, pp.Channel));
                    // The first affectation whose condition holds sets the value; when none holds,
                    // the value stays as it was.
                    foreach (var affect in pp.Affectations)
                    {
                        if (ResolveCondition(affect.Condition, pp.Channel))
                        {
                            processingParam.Value = affect.Value;
                            break;
                        }
                    }
                    // Dependents are queued only when the parameter's activity or value really
                    // changed, which is what lets the loop end. For example, if a parameter stays
                    // active and keeps its value, nothing further is queued from it.
                    if (processingParam.IsActive != oldIsActive || processingParam.Value != processingParam.OldValue)
                    { // eq sur actives et affects
                        AddImpacteds(pp.Activateds);
                        AddImpacteds(pp.Affecteds);
                    }
                }
                else if (impacted is ProductAttribute)
                {
                    // Attributes have no dependents, so evaluating one never adds work to the
                    // queue.
                    var pa = impacted as ProductAttribute;
                    var attrAct = m_attributes[pa.Key];
                    var oldIsActive = attrAct.IsActive;
                    attrAct.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(pa.Activation, pa.Channel));
                    foreach (var affect in pa.Affectations)
                    {
                        if (ResolveCondition(affect.Condition, pa.Channel))
                        {
                            attrAct.Value = affect.Value;
                            break;
                        }
                    }
                }
                else if (impacted is ProductSection)
                {
                    var section = m_sections[(impacted as ProductSection).Key];
                    var oldIsActive = section.IsActive;
                    section.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(section.Section.Activation, section.Section.Channel));
                    // A section whose activity flips re-queues its own parameters and child
                    // sections so they are evaluated again under the new state.
                    if (oldIsActive != section.IsActive)
                    {
                        Channel channel = null;
                        // Sections defined on the product itself use keys without a channel;
                        // sections from a channel type are keyed by the section's channel.
                        if (!(section.Section.Def.ProductOrChannelType is Product))
                            channel = section.Section.Channel;
                        foreach (var param in section.Section.Def.Parameters)
                        {
                            var prod = m_device.Product.ProductParameters[ProductParameter.BuildKey(param, channel)];
                            // Goes through the filtered path, so only parameters with an
                            // activation, affectations or dependents are queued again.
                            AddUpdatedParameter(prod);
                        }
                        foreach (var sect in section.Section.Def.Sections)
                        {
                            // AddSection without firstTime queues a child section only when it has
                            // an activation condition.
                            AddSection(m_device.Product.ProductSections[ProductSection.BuildKey(sect, channel)]);
                        }
                    }
                }
                else if (impacted is ProductDatapoint)
                {
                    var dpa = m_datapoints[(impacted as ProductDatapoint).Key];
                    // Datapoints, widget groups and instructions only take a new activity; they
                    // queue nothing, and a missing activation counts as always true.
                    dpa.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(dpa.Datapoint.Def.Activation?.Condition, dpa.Datapoint.Channel));
                }
                else if (impacted is ProductWidgetGroup)
                {
                    var wga = m_widgetGroups[(impacted as ProductWidgetGroup).Key];
                    wga.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(wga.Swg.WidgetGroup.Def.Activation?.Condition, wga.Swg.WidgetGroup.Channel));
                }
                else if (impacted is ProductInstruction)
                {
                    var ia = m_instructions[(impacted as ProductInstruction).Key];
                    ia.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(ia.Instruction.Def.Activation?.Condition, ia.Instruction.Channel));
                }
                else if (impacted is Channel)
                {
                    var fa = m_functions[(impacted as Channel).Id];
                    var oldIsActive = fa.IsActive;
                    // The channel's own condition is resolved with no channel, so an inactive
                    // function does not make its own condition false; only the parameters in the
                    // criteria count.
                    fa.IsActive = m_device.Product.IsThirdParty || (ResolveCondition(fa.Function.Channel.Activation?.Condition, null));

                    // Once set to true for this pass, the flag stays true; it only records whether
                    // some function flipped.
                    if (!HasFunctionActivationsChanged)
                        HasFunctionActivationsChanged = !(oldIsActive == fa.IsActive);

                    if (oldIsActive != fa.IsActive)
                    {
                        // A handler can veto a deactivation by setting CancelProcessing. The
                        // function is then set back to active and the queues are cleared, but
                        // other records already changed in this pass keep their new values.
                        if (!fa.IsActive && FunctionDeactivating != null && !fnDeactivatingUICancelled)
                        {
                            var eventArgs = new FunctionDeactivatingEventArgs(fa.Function.Function);
                            FunctionDeactivating(this, eventArgs);
                            if (eventArgs.CancelProcessing)
                            {
                                fa.IsActive = true;
                                HasFunctionActivationsChanged = false;
                                return CancelComputation();
                            }
                            fnDeactivatingUICancelled = true;
                        }
                        // A function that flips affects everything its channel type defines.
                        // Sections, attributes, datapoints and widget groups are queued without a
                        // filter; parameters go through the filtered AddUpdatedParameter.
                        foreach (var sect in fa.Function.Channel.Type.AllSections)
                        {
                            var prod = m_device.Product.ProductSections[ProductSection.BuildKey(sect, fa.Function.Channel)];
                            AddImpacted(GetImpactedKey(prod), prod);
                        }
                        foreach (var par in fa.Function.Channel.Type.Parameters)
                        {
                            var prod = m_device.Product.ProductParameters[ProductParameter.BuildKey(par, fa.Function.Channel)];
                            AddUpdatedParameter(prod);
                        }
                        foreach (var par in fa.Function.Channel.Type.Attributes)
                        {
                            var prod = m_device.Product.ProductAttributes[ProductAttribute.BuildKey(par, fa.Function.Channel)];
                            AddImpacted(GetImpactedKey(prod), prod);
                        }
                        foreach (var dp in fa.Function.Channel.Type.Datapoints)
                        {
                            var prod = m_device.Product.ProductDatapoints[ProductDatapoint.BuildKey(fa.Function.Channel, dp)];
                            AddImpacted(GetImpactedKey(prod), prod);
                        }
                        foreach (var wg in fa.Function.Channel.Type.WidgetGroups)
                        {
                            var prod = m_device.Product.ProductWidgetGroups[ProductWidgetGroup.BuildKey(wg, fa.Function.Channel)];
                            AddImpacted(GetImpactedKey(prod), prod);
                        }
                    }
                }
                (impacted is Channel ? m_impactedChannelStack : m_impactedStack).Remove(kv.Key);
            }
            ComputationPerformed?.Invoke(this, new EventArgs());
            return true;
        }

        /// <summary>
        /// Clears both queues so that the next pass starts empty, then signals the cancel; the
        /// false result is passed back to the callers of ComputeActivation.
        /// </summary>
        private bool CancelComputation()
        {
            m_impactedStack.Clear();
            m_impactedChannelStack.Clear();
            ComputationCancelled?.Invoke(this, new EventArgs());
            return false;
        }

        /// <summary>
        /// Runs the whole write-back in one transaction. Any exception rolls everything back and is
        /// then rethrown, so a failure leaves the stored device unchanged.
        /// </summary>
        public void Commit()
        {
            Db.BeginTrans();
            try
            {
                // Every parameter and attribute is written back with its value and activity,
                // whether it changed or not.
                foreach (var pa in m_procParams.Values)
                {
                    BusFunctionDesigner.ModifyParameter(pa.Parameter, pa.Value, pa.IsActive);
                }
                foreach (var attr in m_attributes.Values)
                {
                    BusFunctionDesigner.ModifyAttribute(attr.Attribute, attr.Value, attr.IsActive);
                }
                // Datapoints are replaced wholesale: all stored ones are deleted and the active
                // ones inserted again. OldIsActive from InitDatapoints tells which ones actually
                // flipped.
                m_device.DeleteDatapoints();
                var modifFns = new Dictionary<int, IFunction>();
                foreach (var dp in m_datapoints.Values)
                {
                    var fn = m_functions[dp.Datapoint.Channel.Id].Function;
                    if (dp.IsActive)
                    {
                        m_device.InsertDatapoint(fn.Id, dp.Datapoint.Def.Id);
                    }
                    if (dp.IsActive != dp.OldIsActive)
                    {
                        if (!dp.IsActive)
                            m_device.UpdateDeactivatedGroupAddresses(fn.Id, dp.Datapoint.Def.Id);
                        // Keyed by function Id so that the links of a function with several
                        // changed datapoints are updated only once.
                        modifFns[fn.Id] = fn.Function;
                    }
                }
                foreach (var fn in modifFns.Values)
                {
                    foreach (var l in fn.GetLinks())
                    {
                        LinkDesigner.LinkUpdated(l);
                    }
                }
                // Sections are replaced the same way as datapoints: product-level sections are
                // stored against the device, and channel sections against the function of their
                // channel.
                m_device.DeleteSections();
                foreach (var section in m_sections.Values)
                {
                    if (section.IsActive)
                    {
                        if (section.Section.Channel == null)
                        {
                            m_device.InsertSection(section.Section.Def.Id);
                        }
                        else
                        {
                            var fn = m_functions[section.Section.Channel.Id].Function;
                            m_device.InsertFunctionSection(fn.Id, section.Section.Def.Id);
                        }
                    }
                }
                // When any widget group of a supervision type changes, that supervision is set to
                // Unconfigured, once per type; the set prevents repeated calls within this commit.
                var busStateSet = new HashSet<SupervisionType>();
                foreach (var proc in m_widgetGroups.Values)
                {
                    if (proc.IsActive != proc.Swg.IsActive)
                    {
                        WidgetGroupDesigner.SetActive(proc.Swg, proc.IsActive);
                        if (!busStateSet.Contains(proc.Swg.SupervisionType))
                        {
                            InstallationDesigner.SetSupervisionState(m_device.Installation,
                                proc.Swg.SupervisionType, BusDeviceBusState.Unconfigured, false);
                            busStateSet.Add(proc.Swg.SupervisionType);
                        }
                    }
                }
                // Instructions follow the same delete-and-reinsert pattern as sections.
                m_device.DeleteInstructions();
                foreach (var inst in m_instructions.Values)
                {
                    if (inst.IsActive)
                    {
                        if (inst.Instruction.Channel == null)
                        {
                            m_device.InsertInstruction(inst.Instruction.Def.Id);
                        }
                        else
                        {
                            var fn = m_functions[inst.Instruction.Channel.Id].Function;
                            m_device.InsertFunctionInstruction(fn.Id, inst.Instruction.Def.Id);
                        }
                    }
                }
                // Only functions whose computed activity differs from the stored one are switched.
                foreach (var fn in m_functions.Values)
                {
                    if (fn.IsActive != fn.Function.IsActive)
                        fn.Function.SetActive(fn.IsActive);
                }
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Queues every item of the product with firstTime set, so items without activation
        /// conditions are evaluated too. The order of filling does not decide the processing order,
        /// because channels are always taken first.
        /// </summary>
        private void FillFirstActivation()
        {
            foreach (var param in m_device.Product.ProductParameters.Values)
            {
                AddUpdatedParameter(param, true);
            }
            foreach (var attr in m_device.Product.ProductAttributes.Values)
            {
                AddAttribute(attr, true);
            }
            foreach (var dp in m_device.Product.ProductDatapoints.Values)
            {
                AddDatapoint(dp, true);
            }
            foreach (var wg in m_device.Product.ProductWidgetGroups.Values)
            {
                AddWidgetGroup(wg, true);
            }
            foreach (var inst in m_device.Product.ProductInstructions.Values)
            {
                AddInstruction(inst, true);
            }
            foreach (var channel in m_device.Product.Channels)
            {
                AddChannel(channel, true);
            }
            foreach (var section in m_device.Product.ProductSections.Values)
            {
                AddSection(section, true);
            }
        }

        /// <summary>
        /// Attributes are loaded from the device's stored attributes, first the device-level ones
        /// and then those of each function. Add throws if two share a key.
        /// </summary>
        private void InitAttributes()
        {
            m_attributes.Clear();
            foreach (var attr in m_device.GetAttributes(false))
            {
                var attrAct = new AttributeActivation(attr);
                m_attributes.Add(attrAct.Attribute.ProductAttribute.Key, attrAct);
            }
            var fnAttributes = m_device.GetAllFunctions().SelectMany(f => f.GetAttributes(false));
            foreach (var attr in fnAttributes)
            {
                var attrAct = new AttributeActivation(attr);
                m_attributes.Add(attrAct.Attribute.ProductAttribute.Key, attrAct);
            }
        }
        /// <summary>
        /// Every product section starts with a record, and only those listed in the device's stored
        /// active sections are marked active. Stored rows whose key is not in the product are
        /// skipped.
        /// </summary>
        private void InitSections()
        {
            m_sections.Clear();
            foreach (var section in m_device.Product.ProductSections.Values)
            {
                var sectAct = new SectionActivation { Section = section };
                m_sections.Add(section.Key, sectAct);
            }
            using (var recordset = m_device.GetActiveFunctionSections())
            {
                while (!recordset.EOF)
                {
                    // A function section row is keyed by section Id plus the function's device
                    // channel Id, matching the keys built from a channel elsewhere.
                    var key = ProductSection.BuildKey(recordset.String("SECT_ID"), recordset.String("FN_DEVID"));
                    if (m_sections.ContainsKey(key))
                    {
                        var sect = m_sections[key];
                        sect.IsActive = true;
                    }
                    recordset.MoveNext();
                }
            }
            using (var recordset = m_device.GetActiveSections())
            {
                while (!recordset.EOF)
                {
                    var key = ProductSection.BuildKey(recordset.String("SECT_ID"), null);
                    if (m_sections.ContainsKey(key))
                    {
                        var sect = m_sections[key];
                        sect.IsActive = true;
                    }
                    recordset.MoveNext();
                }
            }
        }
        /// <summary>
        /// Both IsActive and OldIsActive are set for stored datapoints, so Commit can tell which
        /// datapoints this session switched on or off.
        /// </summary>
        private void InitDatapoints()
        {
            m_datapoints.Clear();
            foreach (var dp in m_device.Product.ProductDatapoints.Values)
            {
                var dpAct = new DatapointActivation { Datapoint = dp };
                m_datapoints.Add(dp.Key, dpAct);
            }
            foreach (var tuple in m_device.GetActiveDatapoints())
            {
                // Each tuple's two items go to BuildKey in the order the device returns them; rows
                // whose key is not in the product are ignored.
                var key = ProductDatapoint.BuildKey(tuple.Item1, tuple.Item2);
                if (m_datapoints.ContainsKey(key))
                {
                    var dp = m_datapoints[key];
                    dp.IsActive = true;
                    dp.OldIsActive = true;
                }
            }
        }
        /// <summary>
        /// Function-level widget groups are only loaded for bus devices; for other device types
        /// only the device's own widget groups are tracked.
        /// </summary>
        private void InitWidgetGroups()
        {
            m_widgetGroups.Clear();
            InitWithWidgetGroups(m_device);
            if (m_device.ItemType == WidgetGroupItemType.BusDevice)
                foreach (var fn in m_device.GetAllFunctions())
                    InitWithWidgetGroups(fn);
        }
        private void InitWithWidgetGroups(IWithWidgetGroups item)
        {
            foreach (var swg in item.GetSelectedWidgetGroups(SupervisionType.None, false))
            {
                // Starts from the stored activity, which Commit later compares against to find the
                // groups it must switch.
                var wgAct = new WidgetGroupActivation { Swg = swg, IsActive = swg.IsActive };
                m_widgetGroups.Add(swg.WidgetGroup.Key, wgAct);
            }
        }
        /// <summary>
        /// Mirrors InitSections: one record per product instruction, marked active when a stored
        /// device-level or function-level row matches its key.
        /// </summary>
        private void InitInstructions()
        {
            m_instructions.Clear();
            foreach (var inst in m_device.Product.ProductInstructions.Values)
            {
                var instAct = new InstructionActivation { Instruction = inst };
                m_instructions.Add(inst.Key, instAct);
            }
            using (var recordset = m_device.GetActiveFunctionInstructions())
            {
                while (!recordset.EOF)
                {
                    var key = ProductInstruction.BuildKey(recordset.String("INSTR_ID"), recordset.String("FN_DEVID"));
                    if (m_instructions.ContainsKey(key))
                    {
                        var inst = m_instructions[key];
                        inst.IsActive = true;
                    }
                    recordset.MoveNext();
                }
            }
            using (var recordset = m_device.GetActiveInstructions())
            {
                while (!recordset.EOF)
                {
                    var key = ProductInstruction.BuildKey(recordset.String("INSTR_ID"), null);
                    if (m_instructions.ContainsKey(key))
                    {
                        var inst = m_instructions[key];
                        inst.IsActive = true;
                    }
                    recordset.MoveNext();
                }
            }
        }

        /// <summary>
        /// Functions are keyed by channel Id, the key that ResolveCondition, Commit and the channel
        /// branch of ComputeActivation use to look them up.
        /// </summary>
        private void InitFunctions()
        {
            m_functions.Clear();
            foreach (var f in m_device.GetAllFunctions())
            {
                var fAct = new FunctionActivation { Function = f, IsActive = f.IsActive };
                m_functions.Add(f.Channel.Id, fAct);
            }
        }

        /// <summary>
        /// The prefix keeps items of different kinds from colliding in the shared queue. For
        /// example, a parameter and an attribute that both have key "x" become "p|x" and "a|x".
        /// </summary>
        private static string GetImpactedKey(object obj)
        {
            if (obj is Channel)
                return "c|" + (obj as Channel).Id;
            if (obj is ProductParameter)
                return "p|" + (obj as ProductParameter).Key;
            if (obj is ProductAttribute)
                return "a|" + (obj as ProductAttribute).Key;
            if (obj is ProductSection)
                return "s|" + (obj as ProductSection).Key;
            if (obj is ProductDatapoint)
                return "dp|" + (obj as ProductDatapoint).Key;
            if (obj is ProductWidgetGroup)
                return "wg|" + (obj as ProductWidgetGroup).Key;
            if (obj is ProductInstruction)
                return "inst|" + (obj as ProductInstruction).Key;
            return "";
        }

        /// <summary>
        /// A null dependents collection means the item has no dependents, so nothing is queued.
        /// </summary>
        private void AddImpacteds(Dictionary<string, object> impacteds)
        {
            if (impacteds == null) return;
            foreach (var impacted in impacteds.Values)
            {
                var key = GetImpactedKey(impacted);
                AddImpacted(key, impacted);
            }
        }
        /// <summary>
        /// An item of an inactive function is inactive whatever its condition says, and a missing
        /// condition counts as true.
        /// </summary>
        private bool ResolveCondition(IActivationCondition condition, Channel channel)
        {
            if (channel != null)
            {
                var fnPar = m_functions[channel.Id];
                if (!fnPar.IsActive)
                    return false;
            }
            if (condition == null)
                return true;
            var d = new Dictionary<string, string>();
            foreach (var key in condition.GetMergedCriterions().Values)
            {
                ProcessingParameter procParam;
                // Channel-type criteria name a parameter relative to the channel being evaluated,
                // so the key is built from that channel's Id instead of the criterion's own key.
                if (key.IsInChannelType)
                {
                    procParam = m_procParams[channel.Id + "|" + key.ParameterId];
                }
                else
                {
                    procParam = m_procParams[key.Key];
                }
                // Parameters that are inactive, or that belong to an inactive function, are left
                // out of the values, so the condition resolves as if they were not set.
                if (procParam.Parameter.ProductParameter.Channel != null)
                {
                    var fnPar = m_functions[procParam.Parameter.ProductParameter.Channel.Id];
                    if (!fnPar.IsActive)
                        continue;
                }
                if (procParam.IsActive)
                {
                    d.Add(key.Key, procParam.Value);
                }
            }
            // Any nonzero result of Resolve counts as active.
            return (uint)condition.Resolve(d) != 0;
        }

        /// <summary>
        /// Exposes the live dictionary, so callers see each later computation and can change its
        /// entries.
        /// </summary>
        internal Dictionary<string, WidgetGroupActivation> WidgetGroups { get { return m_widgetGroups; } }
    }
}
