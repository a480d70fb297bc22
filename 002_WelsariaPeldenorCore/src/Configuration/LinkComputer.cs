/*
 * Computes bus group addresses for the links of an installation and writes them to the
 * GROUP_ADDRESS table. ComputeLinks drives the run. BuildSpec loads either every link or only
 * those logged as updated, turns their members into a Specification, and reads the existing
 * addresses of those functions. Each link's datapoints are then grouped into candidate addresses
 * and invalid candidates are dropped. The candidates get numeric values, and ProcessSpecResults
 * saves them in one transaction, adds supervision addresses and updates device comm states.
 * Progress is reported per ComputationStep through shared counters, and cancellation is checked
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Configuration.Controller;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Configuration
{
    /// <summary>
    /// Per-run state such as the token, the progress handler, the counters and Spec lives in fields
    /// that ComputeLinks overwrites on each call, so overlapping calls on one instance would share
    /// it.
    /// </summary>
    public class LinkComputer
    {
        #region members

        /// <summary>
        /// With the default strategy, regular values run from 2048 to 24575, one below the
        /// supervision start.
        /// </summary>
        internal const int GA_START = 2048;
        /// <summary>
        /// Supervision values run from 0x6000 (24576) to GA_STOP - 1 (26623), giving 2048 values.
        /// </summary>
        internal const int SUPERVISION_GA_START = 0x6000;
        internal const int GA_STOP = 0x6800;

        readonly Installation m_inst;
        /// <summary>
        /// Tick count that stands for 100% in the current step. InitStep resets it, and each step
        /// then sets or grows it.
        /// </summary>
        int m_maxProgress;
        /// <summary>
        /// Ticks done in the current step. DoProgress clamps it to m_maxProgress before reporting.
        /// </summary>
        int m_progress;
        ComputationStep m_step;

        CancellationToken m_cancel;
        IProgress<Tuple<ComputationStep, int>> m_progressHandler;
        /// <summary>
        /// Snapshot of the controller's addresses taken before composing. ProcessSpecResults
        /// compares it with the addresses after the run, and it stays null when no supervision type
        /// is processed or no such device exists.
        /// </summary>
        IEnumerable<ControllerGroupAddress> m_previousSupervisionGas;

        /// <summary>
        /// Null or empty turns off supervision work. Only selected widget groups whose definition
        /// has one of these types get supervision addresses.
        /// </summary>
        public IEnumerable<SupervisionType> ProcessedSupervisionTypes { get; set; }
        /// <summary>
        /// Its regular and supervision ranges bound every SQL range filter in this class. The lists
        /// of used values must be set on it before GetValue or GetSupervisionValue runs.
        /// </summary>
        public AbstractGroupAddressValueStrategy GroupAddressValueStrategy { get; set; }
                                                = new IncrementalGroupAddressValueStrategy(GA_START, SUPERVISION_GA_START - 1, SUPERVISION_GA_START, GA_STOP - 1);


        /// <summary>
        /// Rebuilt by BuildSpec at the start of each ComputeLinks call, and read by all later
        /// steps.
        /// </summary>
        internal Specification Spec { get; private set; }

        #endregion
        
        public LinkComputer(Installation inst)
        {
            m_inst = inst;
        }

        /// <summary>
        /// Deletes every non-forced group address, empties the action log and marks each bus device
        /// Uncomputed. All three happen in one transaction, so a failure rolls all of them back and
        /// rethrows.
        /// </summary>
        public void ResetInstallation()
        {
            Db.BeginTrans();

            try
            {
                Db.Exec("delete from GROUP_ADDRESS where GA_FORCED = 0");
                ActionLog.RemoveAll();

                foreach (BusDevice dev in m_inst.GetDevices(DeviceType.Bus))
                {
                    BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Uncomputed, false);
                }

                Db.CommitTrans();
            }
            catch
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// With changesOnly, only links that the action log marks as updated are rebuilt. Otherwise
        /// every link is. The token is checked after each phase, and cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        public void ComputeLinks(CancellationToken cancel, IProgress<Tuple<ComputationStep, int>> progress, bool changesOnly = true)
        {
            m_cancel = cancel;
            m_progressHandler = progress;
            BuildSpec(changesOnly);
            m_cancel.ThrowIfCancellationRequested();
            
            // Resets the counters to zero, so the tick count set by BuildSpec does not carry over
            // into Compose.
            InitStep(ComputationStep.Compose);

            foreach (var link in Spec.Links.Values)
            {
                // Each datapoint is visited once by ComposeIX, once by ComposeOutputs and once by
                // ComposeInputs, hence three ticks. Example: two functions of 5 datapoints each
                // give 30 ticks.
                foreach (var function in link.Functions)
                    m_maxProgress += function.Datapoints.Count * 3;
            }
                
            if (ProcessedSupervisionTypes?.Any() == true)
            {
                // The controller's addresses are captured now, before any rows change, so that a
                // later change can be detected.
                var spacelynk = m_inst.GetBusDevices(BusType.SpaceLYnk).FirstOrDefault();

                if (spacelynk != null)
                    m_previousSupervisionGas = new ControllerConfigurator(spacelynk).GetGroupAddresses();
            }

            // Mark supervision links as removable, will be removed when approriate
            Db.Exec($"update GROUP_ADDRESS set GA_REMOVABLE = 1 where GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}");

            // This step can be time consuming, since it cycles on links
            foreach (SpecLink link in Spec.Links.Values)
            {
                // Order matters. IX and output datapoints create candidates, and input datapoints
                // only join candidates that already exist. Candidates accumulate across links in
                // Spec.ComputedGroupAddresses.
                ComposeIX(link);
                m_cancel.ThrowIfCancellationRequested();

                ComposeOutputs(link);
                m_cancel.ThrowIfCancellationRequested();

                ComposeInputs(link);
                m_cancel.ThrowIfCancellationRequested();

                // Runs over all candidates collected so far, not only this link's candidates, and
                // drops those that fail Validate.
                ValidateGroupAddresses();
                m_cancel.ThrowIfCancellationRequested();
            }

            // The distinct addresses in the whole table are read after composing, so the strategy
            // will not hand out any value already stored.
            List<int> usedValues = new List<int>();
            Db.Iterate("select distinct GA_ADDRESS from GROUP_ADDRESS", rs => usedValues.Add(rs.Int("GA_ADDRESS")));
            GroupAddressValueStrategy.UsedValues = usedValues;

            AssignGroupAddressesValues();
            m_cancel.ThrowIfCancellationRequested();
            
            ProcessSpecResults();
            m_cancel.ThrowIfCancellationRequested();

            // Forces a final 100% report for the End step, since progress 100 over max 100 gives
            // 100.
            m_step = ComputationStep.End;
            m_progress = 100;
            m_maxProgress = 100;
            DoProgress(0);
        }

        private void BuildSpec(bool changesOnly)
        {
            InitStep(ComputationStep.Build);

            Spec = new Specification();
            IEnumerable<Link> links;

            // In changes-only mode, only links recorded in the action log with LinkUpdated are
            // rebuilt. An empty log gives no links, an empty Spec and nothing to compose.
            if (changesOnly)
            {
                // An empty log after CleanUp yields an empty Spec, and every later step then has
                // nothing to do.
                ActionLog.CleanUp();
                if (!ActionLog.IsEmpty)
                {
                    var changedLinks = new List<Link>();
                    // Each distinct LINK_ID logged with LinkUpdated is loaded into its own Link
                    // object.
                    using (ForwardRecordset rs = Db.Forward("select distinct LINK_ID from ACTION_LOG where " + $"LOG_ACTION = {(int)LogAction.LinkUpdated}", false))
                    {
                        while (!rs.EOF)
                        {
                            var link = new Link();
                            link.LoadFromId(rs.Int("LINK_ID"));
                            changedLinks.Add(link);

                            rs.MoveNext();
                        }
                    }
                    links = changedLinks;
                }
                else
                {
                    links = new List<Link>();
                }
            }
            else
                links = m_inst.GetLinks(false);

            // Links that LinkDesigner rejects are dropped here in both modes, before any counting.
            links = links.Where(l => LinkDesigner.IsComputable(l)).ToList();

            if (links.Any())
            {
                string linkIds = string.Join(",", links.Select(l => l.Id.ToString()));

                // The union removes duplicate FN_IDs across member functions and power-device
                // members, so the Build tick total is the number of distinct functions.
                m_maxProgress = (int)Db.Scalar(
                    "select count(FN_ID) from " +
                    $"(select FN_ID from LINK_MEMBER_FUNCTION where LINK_ID in ({linkIds}) union " +
                    $"select FN_ID from LINK_MEMBER_POWER_DEVICE where LINK_ID in ({linkIds}))");

                foreach (Link link in links)
                {
                    var specLink = new SpecLink(link);

                    foreach (BusLinkMember member in link.GetConfigurableLinkMembers())
                    {
                        // A SpecFunction is shared across links by function id, so a function that
                        // belongs to several links gets a single entry in Spec.Functions.
                        var bf = member.Function as BusFunction;
                        SpecFunction sf;
                        if (Spec.Functions.ContainsKey(bf.Id))
                            sf = Spec.Functions[bf.Id];
                        else
                        {
                            sf = new SpecFunction { Func = bf, Type = bf.Channel.Type };
                            Spec.Functions.Add(bf.Id, sf);
                        }

                        // With no explicit subunit, one linked function is added for each subunit
                        // of the channel type that passes the direction test. The test passes when
                        // the member's direction is None or the member does not match that
                        // subunit's direction.
                        if (member.Subunit == null) // auto-subunit
                        {
                            foreach (Subunit su in sf.Type.Subunits)
                            {
                                if (member.Direction == LinkMemberDirection.None || !member.MatchesSubunit(su.Direction))
                                {
                                    var lf = new SpecLinkedFunction
                                    {
                                        Func = sf,
                                        SubunitId = su.Id,
                                        LinkId = specLink.Link.Id
                                    };
                                    specLink.Functions.Add(lf);
                                }
                            }
                        }
                        else
                        {
                            var lf = new SpecLinkedFunction
                            {
                                Func = sf,
                                SubunitId = member.Subunit,
                                LinkId = specLink.Link.Id
                            };
                            specLink.Functions.Add(lf);
                        }
                        // One Build tick per configurable member. DoProgress clamps the total, so
                        // more members than distinct functions stays at 100%.
                        DoProgress(1);
                        m_cancel.ThrowIfCancellationRequested();
                    }

                    // Links with no linked functions are left out of Spec.Links, so the compose
                    // loop never sees them.
                    if (specLink.Functions.Count > 0)
                        Spec.Links.Add(specLink.Link.Id, specLink);
                }

                // Runs only when at least one computable link exists.
                FillSpecGroupAddresses();
            }
        }

        /// <summary>
        /// Loads the stored, non-supervision addresses of every function in Spec into
        /// Spec.ExistingGroupAddresses. AssignGroupAddressesValues reuses their values, and
        /// ProcessSpecResults updates them.
        /// </summary>
        private void FillSpecGroupAddresses()
        {
            string funcIds = string.Join(",", Spec.Functions.Values.Select(f => f.Func.Id.ToString()));

            // The first recordset lists LINK_IDs in GROUP_ADDRESS that have no row in LINK. The
            // second selects addresses of the Spec functions outside the supervision range.
            using (var rs = Db.Browse("select distinct LINK_ID from GROUP_ADDRESS GA where " +
                                              $"LINK_ID not in (select LINK_ID from LINK)"))
            using (ForwardRecordset fs = Db.Forward("select FN_ID, DP_ID, LINK_ID, GA_ADDRESS, GA_REMOVABLE, GA_FORCED " +
                                                          $"from GROUP_ADDRESS where FN_ID in ({funcIds})" +
                                                          $" and not (GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue})", false))
            {
                while (!fs.EOF)
                {
                    var sga = new SpecGroupAddress
                    {
                        FuncId = fs.Int("FN_ID"),
                        DpId = fs.String("DP_ID"),
                        LinkId = fs.Int("LINK_ID"),
                        Value = fs.Int("GA_ADDRESS"),
                        IsRemovable = fs.Bool("GA_REMOVABLE"),
                        IsForced = fs.Bool("GA_FORCED")
                    };
                    // The search restarts from the first row for each address, because Find leaves
                    // the cursor where it stopped.
                    rs.MoveFirst();
                    rs.Find(row => (int)DB.ConvertADOValue(row["LINK_ID"]) == sga.LinkId);

                    // EOF means the link id was not among the orphaned ids, so LinkExists is true
                    // exactly when the LINK table still holds that link.
                    sga.LinkExists = rs.EOF;

                    Spec.ExistingGroupAddresses.Add(sga);
                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();

                    fs.MoveNext();
                }
            }
        }

        /// <summary>
        /// Reports the percentage as min(progress, max) / max * 100, truncated. Example: 45 of 60
        /// gives 75. When max is 0 the divisor becomes 100 and the numerator is clamped to 0, so
        /// the report is 0%.
        /// </summary>
        private void DoProgress(int increment = 1)
        {
            m_progress += increment;
            int prog = Math.Min(m_progress, m_maxProgress);
            int max = m_maxProgress == 0 ? 100 : m_maxProgress;
            m_progressHandler?.Report(new Tuple<ComputationStep, int>(m_step, (int)(prog / (double)max * 100)));
        }

        /// <summary>
        /// Starts a step at zero ticks and reports 0% right away. Callers set m_maxProgress
        /// afterwards.
        /// </summary>
        private void InitStep(ComputationStep step)
        {
            m_step = step;
            m_progress = 0;
            m_maxProgress = 0;
            DoProgress(0);
        }

        private void ComposeIX(SpecLink sl)
        {
            foreach (SpecLinkedFunction lf in sl.Functions)
            {
                foreach (CandidateDatapoint dp in lf.Datapoints)
                {
                    // Each connectable IX datapoint always gets its own new candidate and never
                    // joins an existing one.
                    if (dp.Datapoint.IsConnectable && dp.Datapoint.Flags == DatapointFlag.IX)
                        CreateGroupAddress(dp);

                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
            }
        }

        private void ComposeOutputs(SpecLink sl)
        {
            foreach (SpecLinkedFunction lf in sl.Functions)
            {
                foreach (CandidateDatapoint dp in lf.Datapoints)
                {
                    // Outputs already connected are skipped. An output that no candidate accepts
                    // gets a new candidate unless it is killed.
                    if (dp.Datapoint.IsConnectable && dp.Datapoint.IsOutput && !dp.IsConnected)
                    {
                        bool added = AddDatapoint(dp);
                        if (!added && !dp.IsKilled)
                            CreateGroupAddress(dp);
                    }

                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
            }
        }

        private void ComposeInputs(SpecLink sl)
        {
            foreach (SpecLinkedFunction lf in sl.Functions)
            {
                foreach (CandidateDatapoint dp in lf.Datapoints)
                {
                    if (dp.Datapoint.IsConnectable && !dp.Datapoint.IsOutput && dp.Datapoint.Flags == DatapointFlag.I)
                        AddDatapoint(dp);

                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Looks for candidate group addresses and tries to add this datapoint to them.
        /// </summary>
        private bool AddDatapoint(CandidateDatapoint dp)
        {
            // A killed datapoint joins nothing, so the method returns false and ComposeOutputs
            // also skips creating a candidate for it.
            if (dp.IsKilled)
                return false;

            bool added = false;

            // check candidates
            foreach (CandidateGroupAddress ga in Spec.ComputedGroupAddresses)
            {
                // The candidate decides whether to accept, given the datapoint's link id. An
                // output stops at the first candidate that accepts it, while an input keeps going
                // and may join several.
                if (ga.AddDatapoint(dp, dp.LinkId))
                {
                    added = true;
                    if (dp.Datapoint.IsOutput)
                        break;
                }
            }

            return added;
        }
        
        /// <summary>
        /// Seeds a new candidate with this datapoint and appends it to Spec.ComputedGroupAddresses.
        /// The result of AddDatapoint is not checked.
        /// </summary>
        private void CreateGroupAddress(CandidateDatapoint dp)
        {
            var ga = new CandidateGroupAddress();
            ga.AddDatapoint(dp, dp.LinkId);
            Spec.ComputedGroupAddresses.Add(ga);
        }

        private void ValidateGroupAddresses()
        {
            // The loop walks backwards so that RemoveAt does not shift the indices still to be
            // visited.
            for (int i = Spec.ComputedGroupAddresses.Count - 1; i >= 0; i--)
            {
                CandidateGroupAddress ga = Spec.ComputedGroupAddresses[i];
                if (!ga.Validate())
                    Spec.ComputedGroupAddresses.RemoveAt(i);
            }
        }

        private void AssignGroupAddressesValues()
        {
            InitStep(ComputationStep.Assign);
            m_maxProgress = Spec.ComputedGroupAddresses.Count;

            // try to find value for computed group address; if some value is specified for member links, use that value.
            foreach (CandidateGroupAddress ga in Spec.ComputedGroupAddresses)
            {
                // FindValue may take a value from the matching existing addresses. A value of zero
                // or less means none was found, and the strategy supplies a fresh one.
                ga.FindValue(Spec.ExistingGroupAddresses);
                if (ga.Value <= 0)
                    ga.Value = GroupAddressValueStrategy.GetValue(ga.Datapoints);

                DoProgress();
                m_cancel.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Writes the results in one transaction. Cancellation in the loops breaks out rather than
        /// throwing, so the work done so far is committed and the exception is raised only after
        /// commit. An exception, including one thrown by ComputeSupervision on cancellation, rolls
        /// everything back.
        /// </summary>
        private void ProcessSpecResults()
        {
            Db.BeginTrans();

            try
            {
                InitStep(ComputationStep.Process);

                List<BusDevice> busDevs = m_inst.GetDevices(DeviceType.Bus).Cast<BusDevice>()
                    .Where(d => BusDeviceDesigner.CanHaveGroupAddresses(d)).ToList();

                // One tick per existing address, one per bus device and one per datapoint of each
                // computed candidate.
                m_maxProgress = Spec.ExistingGroupAddresses.Count + busDevs.Count;

                foreach (CandidateGroupAddress ga in Spec.ComputedGroupAddresses)
                    m_maxProgress += ga.Datapoints.Count;

                bool cancelled = false;

                // iterate existing group addresses
                foreach (SpecGroupAddress sga in Spec.ExistingGroupAddresses)
                {
                    // Forced addresses are never changed here.
                    if (!sga.IsForced)
                    {
                        if (sga.IsUsed)
                        {
                            // group address is now used, make it permanent
                            if (sga.IsRemovable)
                            {
                                var ga = new GroupAddress();
                                // The row is found under its old link id and then saved with the
                                // current LinkId. It loses its removable and supervision flags.
                                ga.LoadFromKey(sga.OldLinkId, sga.FuncId, sga.DpId, sga.Value);
                                ga.IsRemovable = false;
                                ga.IsSupervision = false;
                                ga.LinkId = sga.LinkId;
                                ga.Save();
                            }
                        }
                        else
                        {
                            // group address is not used
                            if (Spec.Links.ContainsKey(sga.OldLinkId))
                            {
                                // removable
                                var ga = new GroupAddress();
                                // Unused addresses are only marked removable, and only when their
                                // old link is part of this computation. The final sweep deletes
                                // them only where a non-removable twin exists.
                                ga.LoadFromKey(sga.OldLinkId, sga.FuncId, sga.DpId, sga.Value);
                                ga.IsRemovable = true;
                                ga.Save();
                            }
                        }
                    }

                    DoProgress();

                    if (m_cancel.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                }

                // insert new computed group addresses
                if (!cancelled)
                {
                    foreach (CandidateGroupAddress cga in Spec.ComputedGroupAddresses)
                    {
                        foreach (CandidateDatapoint cdp in cga.Datapoints)
                        {
                            // A datapoint whose link, function, datapoint and value already match
                            // an existing address needs no write. Any other datapoint is loaded or
                            // created under the computed value and saved.
                            bool found = false;

                            foreach (SpecGroupAddress sga in Spec.ExistingGroupAddresses)
                            {
                                if (cdp.LinkId == sga.LinkId
                                        && cdp.Function.Id == sga.FuncId
                                        && cdp.Datapoint.Id == sga.DpId
                                        && sga.Value == cga.Value)
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                var ga = new GroupAddress();
                                ga.LoadOrCreate(cdp.LinkId, cdp.Function, cdp.Datapoint.Id, cga.Value);
                                ga.Save();
                            }

                            DoProgress();

                            if (m_cancel.IsCancellationRequested)
                            {
                                cancelled = true;
                                break;
                            }
                        }

                        if (cancelled)
                            break;
                    }
                }

                // Supervision runs only when no cancellation was seen in the loops above.
                if (!cancelled)
                    ComputeSupervision();

                IReadOnlyCollection<GroupAddress> gas = m_inst.GetGroupAddresses(true, false, false, false);
                var survGas = new List<GroupAddress>(gas);
                // Deletes a removable address that has a non-removable twin with the same address,
                // function and datapoint. survGas was copied from gas in the same order, and
                // removal starts from the end, so index i points to the same item in both.
                for (int i = gas.Count - 1; i >= 0; i--)
                {
                    GroupAddress ga = gas.ElementAt(i);
                    if (ga.IsRemovable && gas.Any(g => g.Address == ga.Address && g.FunctionId == ga.FunctionId
                                                                               && g.DatapointId == ga.DatapointId
                                                                               && !g.IsRemovable))
                    {
                        ga.Delete();
                        survGas.RemoveAt(i);
                    }
                }
                
                // update comm state for the bus devices

                foreach (BusDevice dev in busDevs)
                {
                    // Devices with no surviving addresses keep their current comm state.
                    if (survGas.Any(ga => ga.DeviceId == dev.Id))
                    {
                        // A device is Unconfigured if any of its addresses is unconfigured or
                        // removable, and Configured otherwise.
                        if (survGas.Any(ga => ga.DeviceId == dev.Id && (!ga.IsConfigured || ga.IsConfigured && ga.IsRemovable)))
                        {
                            BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Unconfigured, false);
                        }
                        else
                        {
                            BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Configured, false);
                        }
                    }
                    DoProgress();
                }

                // Mark supervision as unconfigured when the SpaceLYnk group addresses changed
                if (m_previousSupervisionGas != null)
                {
                    BusDevice spacelynk = m_inst.GetBusDevices(BusType.SpaceLYnk).FirstOrDefault();
                    var currentSpacelynk = new ControllerConfigurator(spacelynk);
                    IEnumerable<ControllerGroupAddress> currentGas = currentSpacelynk.GetGroupAddresses();
                    // Both lists are sorted before comparing, so only a difference in content, not
                    // in order, marks standard supervision Unconfigured.
                    if (!currentGas.OrderBy(i => i).SequenceEqual(m_previousSupervisionGas.OrderBy(i => i)))
                    {
                        InstallationDesigner.SetSupervisionState(m_inst, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
                    }
                }

                // On cancellation the action log is kept, so a later changes-only run still sees
                // the same updated links.
                if (!m_cancel.IsCancellationRequested)
                {
                    ActionLog.RemoveAll();
                }
                Db.CommitTrans();
            }
            catch
            {
                Db.RollbackTrans();
                throw;
            }

            // Raises the cancellation only after commit, so a cancelled run keeps its saved rows.
            m_cancel.ThrowIfCancellationRequested();
        }

        private void ComputeSupervision()
        {
            // Stale supervision rows are cleared whether or not any supervision type is processed.
            // Rows that are configured, forced or not removable are kept.
            Db.Exec("delete from GROUP_ADDRESS where GA_SUPERVISION <> 0 and GA_REMOVABLE <> 0 and GA_CONFIGURED = 0 and GA_FORCED = 0");

            if (ProcessedSupervisionTypes == null || !ProcessedSupervisionTypes.Any())
                return;

            List<int> usedValues = new List<int>();
            // The supervision values already in use are handed to the strategy before it allocates
            // new ones.
            Db.Iterate($"select distinct GA_ADDRESS from GROUP_ADDRESS where GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}", rs => usedValues.Add(rs.Int("GA_ADDRESS")));
            GroupAddressValueStrategy.UsedSupervisionValues = usedValues;
            // Only compared before and after each ComputeSupervision1 call to detect whether a new
            // row was added.
            int currentGa = GroupAddressValueStrategy.MinSupervisionValue;

            // Supervision rows get synthetic link ids from 100000 upwards, or from one above the
            // table's highest LINK_ID if that is larger. Example: a highest id of 100250 makes the
            // first one 100251.
            int startLink = 100000;
            object scalar = Db.Scalar("select max(LINK_ID) from GROUP_ADDRESS");
            if (scalar != null && (int)scalar >= startLink)
                startLink = (int)scalar + 1;

            foreach (BusDevice dev in m_inst.GetDevices(DeviceType.Bus))
            {
                m_cancel.ThrowIfCancellationRequested();
                ComputeSupervision1(dev, null, dev, ref startLink, ref currentGa);

                foreach (BusFunction f in dev.GetConfigurableFunctions())
                {
                    m_cancel.ThrowIfCancellationRequested();
                    // Device-level groups are handled first. A function's own groups follow only
                    // if it is linked or its channel is hidden from the panel.
                    if (f.IsLinked || !f.Channel.ShowInPanel)
                        ComputeSupervision1(dev, f, f, ref startLink, ref currentGa);
                }
            }

            foreach (PowerDevice pow in m_inst.GetDevices(DeviceType.Power).Cast<PowerDevice>().Where(pow => !pow.IsLinked))
            {
                m_cancel.ThrowIfCancellationRequested();
                // An unlinked power device contributes its widget groups through its widget
                // function. The rows are attributed to that function's bus device.
                BusFunction f = pow.GetWidgetFunction();
                if (f != null)
                {
                    ComputeSupervision1((BusDevice)f.Device, f, pow, ref startLink, ref currentGa);
                }
            }

        }

        /// <summary>
        /// Collects the datapoints of the selected widget groups whose supervision type is
        /// processed. Duplicates with the same DpId and ChannelId are kept once.
        /// </summary>
        private void ComputeSupervision1(BusDevice busDev, BusFunction busFunc, IWithWidgetGroups withWidgetGroups, ref int startLink,
            ref int currentGa)
        {
            var types = new List<WidgetGroupTypeDatapoint>();

            foreach (WidgetGroupTypeDatapoint wgtdp in
                withWidgetGroups.GetSelectedWidgetGroups().Where(swg => ProcessedSupervisionTypes.Contains(swg.WidgetGroup.Def.SupervisionType))
                    .Select(swg => swg.WidgetGroup.Def).SelectMany(wg => wg.Types).SelectMany(wgt => wgt.Datapoints))
            {
                if (!types.Any(d => d.DpId == wgtdp.DpId && d.ChannelId == wgtdp.ChannelId))
                    types.Add(wgtdp);
            }

            if (types.Count > 0)
            {
                int oldGa = currentGa;
                foreach (WidgetGroupTypeDatapoint wgtdp in types)
                {
                    // Every datapoint of this caller shares one linkId.
                    ComputeSupervision2(busDev, busFunc, wgtdp, startLink, ref currentGa);
                }

                // startLink moves on only if currentGa changed, which means a new row got a value
                // other than the starting one. Calls that only reuse existing rows leave the id
                // free for the next caller.
                if (oldGa != currentGa)
                    startLink++;
            }
        }

        /// <summary>
        /// With no function given, the function is found on the device by the datapoint's channel.
        /// Nothing happens when the DATAPOINT table has no row for this function and datapoint.
        /// </summary>
        private void ComputeSupervision2(BusDevice busDev, BusFunction busFunc, WidgetGroupTypeDatapoint wgtdp, int linkId,
            ref int currentGa)
        {
            BusFunction func = busFunc ?? busDev.GetFunction(wgtdp.ChannelId);
            object dpId = Db.Scalar("select DP_ID from DATAPOINT where FN_ID = " + func.Id + " and DP_ID = " + Db.Str(wgtdp.DpId));
            if (dpId != null)
            {
                Datapoint dp = func.Channel.Type.Datapoints.First(d => d.Id == wgtdp.DpId);
                WidgetDatapoint wdp = wgtdp.WidgetGroupType.Type.Datapoints.First(d => d.Id == wgtdp.WidgetDatapoint.Id);
                
                DynaRecordset rs = null;
                // For outputs, or widget datapoints flagged I, an existing row is searched in both
                // ranges. The range with the lower start is listed first, which is the regular
                // range with the default values.
                if (dp.IsOutput || wdp.Flags == WidgetDatapointFlag.I)
                    rs = Db.InsertNoAutoIncrement("select * from GROUP_ADDRESS where " +
                        $"DEV_ID = {busDev.Id} and FN_ID = {func.Id} and DP_ID = {Db.Str(dp.Id)} " +
                        $"and ((GA_ADDRESS >= {GroupAddressValueStrategy.MinValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxValue}) " +
                         $"or (GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue})) " +
                        $"order by GA_ADDRESS {(GroupAddressValueStrategy.MinValue <= GroupAddressValueStrategy.MinSupervisionValue ? "asc" : "desc")}");
                else
                {
                    // Zigbee devices try the regular range first and fall back to the supervision
                    // range. Other bus types search only the supervision range.
                    if (busDev.BusType == BusType.Zigbee)
                        rs = Db.InsertNoAutoIncrement("select * from GROUP_ADDRESS where " +
                                                            $"DEV_ID = {busDev.Id} and FN_ID = {func.Id} " +
                                                            $"and DP_ID = {Db.Str(dp.Id)} " +
                                                            $"and GA_ADDRESS >= {GroupAddressValueStrategy.MinValue} " +
                                                            $"and GA_ADDRESS <= {GroupAddressValueStrategy.MaxValue}");

                    if (busDev.BusType != BusType.Zigbee || rs.EOF)
                        rs = Db.InsertNoAutoIncrement("select * from GROUP_ADDRESS where " +
                                                            $"DEV_ID = {busDev.Id} and FN_ID = {func.Id} " +
                                                            $"and DP_ID = {Db.Str(dp.Id)} " +
                                                            $"and GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} " +
                                                            $"and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}");
                }

                using (rs)
                {
                    // With no existing row, a new non-removable, unforced, unconfigured
                    // supervision row is inserted under the strategy's value. Otherwise the first
                    // matching row, which may lie in the regular range, is made non-removable and
                    // flagged as supervision.
                    if (rs.EOF)
                    {
                        currentGa = GroupAddressValueStrategy.GetSupervisionValue(func, dp, wdp);

                        rs.AddNew();
                        rs["DEV_ID"] = func.DeviceId;
                        rs["FN_ID"] = func.Id;
                        rs["DP_ID"] = dp.Id;
                        rs["LINK_ID"] = linkId;
                        rs["GA_ADDRESS"] = currentGa;
                        rs["GA_CONFIGURED"] = false;
                        rs["GA_REMOVABLE"] = false;
                        rs["GA_FORCED"] = false;
                        rs["GA_SUPERVISION"] = true;
                        rs.Update();
                    }
                    else
                    {
                        rs["GA_REMOVABLE"] = false;
                        rs["GA_SUPERVISION"] = true;
                        rs.Update();
                    }
                }
            }
        }
    }
}
