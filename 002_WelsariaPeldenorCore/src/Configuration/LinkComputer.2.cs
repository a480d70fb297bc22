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
using Welsaria.Peldenor.Core.Model.DB;


namespace Welsaria.Peldenor.Core.Configuration
{
    public class LinkComputer
    {
        // Indirizzi di gruppo da calcolare
        internal const int GA_START = 0x0800;            // 2048
        internal const int SUPERVISION_GA_START = 0x6000;// 24576
        internal const int GA_STOP  = 0x6800;            // 26624

        // Dati
        private Installation m_inst;

        // Avanzamento
        private int m_maxProgress = 0;
        private int m_progress = 0;
        private ComputationStep m_step;
        private CancellationToken m_cancel;
        IProgress<Tuple<ComputationStep, int>> m_progressHandler = null;

        // Specifica di collegamento
        internal Specification Spec { get; private set; } = null;

        public IEnumerable<SupervisionType> ProcessedSupervisionTypes { get; set; }

        /// <summary>
        /// The default strategy assigns ordinary addresses from 0x0800 to 0x5FFF and supervision
        /// addresses from 0x6000 to 0x67FF, so the two ranges never overlap.
        /// </summary>
        public AbstractGroupAddressValueStrategy GroupAddressValueStrategy { get; set; } = new IncrementalGroupAddressValueStrategy(GA_START, SUPERVISION_GA_START - 1, SUPERVISION_GA_START, GA_STOP - 1);

        /// <summary>
        /// Indirizzi di gruppo prima del ricalcolo (utilizzato per il rilevamento delle variazioni)
        /// </summary>
        private IEnumerable<ControllerGroupAddress> m_previousSupervisionGas = null;

        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="inst">Installazione su cui lavorare</param>
        public LinkComputer(Installation inst)
        {
            m_inst = inst;
        }

        /// <summary>
        /// Inizializzazione prima dei collegamenti. NOTA: viene azzerata anche la ActionLog.
        /// </summary>
        public void ResetInstallation()
        {
            // Deleting non-forced addresses, clearing the action log and resetting the
            // communication states are done in one transaction, so they either all apply or none
            // do.
            Db.BeginTrans();
            try
            {
                // Cancella indirizzi non forzati
                Db.Exec("delete from GROUP_ADDRESS where GA_FORCED = 0");
                // Azzera action-log
                ActionLog.RemoveAll();
                // Imposta la comunicabilità dei dispositivi BUS su "non calcolata"
                foreach (BusDevice dev in m_inst.GetDevices(DeviceType.Bus))
                    BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Uncomputed, false);

                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }


        /// <summary>
        /// Funzioni di ingresso del calcolo dei collegamenti.
        /// </summary>
        /// <param name="cancel"> Token di cancellazione del calcolo.</param>
        /// <param name="progress"> Handler di avanzamento.</param>
        /// <param name="changesOnly"> Specifica se ricalcolare solo i cablaggi non conformi o tutti</param>
        public void ComputeLinks(CancellationToken cancel, IProgress<Tuple<ComputationStep, int>> progress, bool changesOnly = true)
        {
            m_cancel = cancel;
            m_progressHandler = progress;

            BuildSpec(changesOnly);
            cancel.ThrowIfCancellationRequested();

            InitStep(ComputationStep.Compose);

            // Calcola il num di funzioni colleganbili con gli ingressi e uscite
            foreach (SpecLink sl in Spec.Links.Values)
            {
                foreach (SpecLinkedFunction slf in sl.Functions)
                {
                    // Each datapoint is visited by three passes (ComposeIX, ComposeOutputs,
                    // ComposeInputs), so every datapoint counts three times toward the total; for
                    // example 2 functions with 5 datapoints each give 30 steps.
                    m_maxProgress += slf.Datapoints.Count * 3;
                }
            }

            // Trova gli indirizzi di gruppo del vecchio supervisore.
            if (ProcessedSupervisionTypes?.Any() == true)
            {
                var bd = m_inst.GetBusDevices(BusType.SpaceLYnk).FirstOrDefault();
                if (bd != null)
                    m_previousSupervisionGas = new ControllerConfigurator(bd).GetGroupAddresses();
            }

            // Rende rimovibili gli indirizzi di gruppo della supervisione
            Db.Exec($"update GROUP_ADDRESS set GA_REMOVABLE = 1 where GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}");

            // For each link the order is interface inputs, then outputs, then inputs. Outputs open
            // or join group addresses, and inputs can only join addresses that already exist.
            // Validation runs after each link, so later links never join an address that has been
            // discarded.
            foreach (SpecLink sl in Spec.Links.Values)
            {
                ComposeIX(sl);
                cancel.ThrowIfCancellationRequested();

                ComposeOutputs(sl);
                cancel.ThrowIfCancellationRequested();

                ComposeInputs(sl);
                cancel.ThrowIfCancellationRequested();

                ValidateGroupAddresses();
                cancel.ThrowIfCancellationRequested();
            }

            // The used values are read after composition and before assignment, so the value
            // strategy skips every address already stored, including forced ones and supervision
            // ones.
            var usedValues = new List<int>();
            Db.Iterate("select distinct GA_ADDRESS from GROUP_ADDRESS", rs => usedValues.Add(rs.Int("GA_ADDRESS", 0)));
            GroupAddressValueStrategy.UsedValues = usedValues;

            AssignGroupAddressesValues();
            cancel.ThrowIfCancellationRequested();

            ProcessSpecResults();
            cancel.ThrowIfCancellationRequested();

            // Forces the final report to 100%: with progress and maximum both at 100,
            // DoProgress(0) reports exactly 100 for the End step.
            m_step = ComputationStep.End;
            m_progress = 100;
            m_maxProgress = 100;
            DoProgress(0);
        }


        /// <summary>
        /// Costruisce una struttura di dati di ambito locale, la "spec" ovvero la specifica di collegamento,
        /// che contiene i dati relativi ai collegamenti (non ancora cablati) generati nell'Installazione.
        /// Questa struttura sarà usata nei passi successivi del calcolo. (Nel || Step Build)
        /// </summary>
        /// <param name="changesOnly"></param>
        private void BuildSpec(bool changesOnly)
        {
            // Costruisce la specifica di collegamento
            InitStep(ComputationStep.Build);
            Spec = new Specification();

            // Ottiene i link da computare.
            // - Se sono richieste tutte le variazioni, ottiene tutti i collegamenti
            // - Se sono richieste le sole variazioni, ottiene i collegamenti dal action-log
            IEnumerable<Link> linksToCompute;
            if (changesOnly)
            {
                // Ricava le variazioni di collegamenti dal action-log
                ActionLog.CleanUp();
                // After CleanUp, an empty action log means no link changed, so the spec stays
                // empty and the later steps have nothing to compose.
                if (ActionLog.IsEmpty)
                    linksToCompute = new List<Link>(); // Non ci sono variazioni: niente da fare
                else
                {
                    var links = new List<Link>();
                    // Only actions with LOG_ACTION = 1 are read; distinct stops a link that was
                    // logged several times from being loaded twice.
                    using (ForwardRecordset rs = Db.Forward("select distinct LINK_ID from ACTION_LOG where LOG_ACTION = 1", false))
                        while (!rs.EOF)
                        {
                            var newLink = new Link();
                            newLink.LoadFromId(rs.Int("LINK_ID"));
                            links.Add(newLink);
                            rs.MoveNext();
                        }
                    linksToCompute = links;
                }
            }
            else
            {
                // Tutti i link dell'Installazione
                linksToCompute = m_inst.GetLinks(false);
            }

            // Filtra per i link computabili
            linksToCompute = linksToCompute.Where(l => LinkDesigner.IsComputable(l));

            // Ci sono link da computare?
            if (linksToCompute.Any())
            {
                // Calcola il totale dei membri funzione + membri alimentatore
                string inLinkIds = string.Join(",", linksToCompute.Select(l => l.Id.ToString()));
                var totalMembers = "select count(FN_ID) from (select FN_ID from LINK_MEMBER_FUNCTION where LINK_ID in (" + inLinkIds + ") union select FN_ID from LINK_MEMBER_POWER_DEVICE where LINK_ID in (" + inLinkIds + "))";
                // The progress total for the Build step is the number of distinct functions that
                // are members of the links, through a function membership or a power device
                // membership. The union removes duplicates.
                m_maxProgress = (int)Db.Scalar(totalMembers);

                // Riempie la struttura : per ciascun link registrato nella InstallationStructure...
                foreach (Link link in linksToCompute)
                {
                    var sl = new SpecLink(link);

                    // Per ciascun membro collegabile appartenente al collegamento...
                    foreach (BusLinkMember linkMember in link.GetConfigurableLinkMembers())
                    {
                        // ...recupera la funzione
                        BusFunction busFunc = linkMember.Function as BusFunction;

                        SpecFunction sf;

                        // Se la funzione dello slm non è nella InstallationSpec, creala
                        if (Spec.Functions.ContainsKey(busFunc.Id))
                            sf = Spec.Functions[busFunc.Id];
                        else
                        {
                            sf = new SpecFunction { Func = busFunc, Type = busFunc.Channel.Type };
                            Spec.Functions.Add(busFunc.Id, sf);
                        }

                        // Aggiungi il valore alla funzione del link corrente
                        if (linkMember.Subunit == null)
                        {
                            // Se il polo del link member ha valore vuoto, Aggiunge a ciascuna sottounità
                            foreach (Subunit subun in sf.Type.Subunits)
                                if (linkMember.Direction == InstallationDirection.None || !linkMember.MatchesSubunit(subun.Direction))
                                {
                                    var slf = new SpecLinkedFunction { Func = sf, SubunitId = subun.Id, LinkId = sl.Link.Id };
                                    sl.Functions.Add(slf);
                                }
                        }
                        else
                        {
                            // Aggiunge la sottounità indicata
                            var slf = new SpecLinkedFunction { Func = sf, SubunitId = linkMember.Subunit, LinkId = sl.Link.Id };
                            sl.Functions.Add(slf);
                        }
                        DoProgress(1);
                        m_cancel.ThrowIfCancellationRequested();
                    }

                    // Il link ha funzioni da collegare?
                    if (sl.Functions.Count > 0)
                        Spec.Links.Add(sl.Link.Id, sl);
                }

                // Aggiunge le sottounità collegate alla InstallationSpec
                FillSpecGroupAddresses();
            }
        }


        /// <summary>
        /// Aggiorna la InstallationSpec con gli eventuali collegamenti già cablati.
        /// </summary>
        private void FillSpecGroupAddresses()
        {
            // Crea le stringhe di identificativi univoci per la successiva query SQL
            string inFunctions = string.Join(",", Spec.Functions.Values.Select(f => f.Func.Id.ToString()));
            string inLinks = string.Join(",", Spec.Links.Values.Select(l => l.Link.Id.ToString()));

            // Per ciascun indirizzo di gruppo già cablato, verifica se il suo link esiste ancora
            using (DynaRecordset rs = Db.Browse("select LINK_ID from GROUP_ADDRESS GA where LINK_ID not in (select LINK_ID from LINK)"))
                using (ForwardRecordset dps = Db.Forward($"select FN_ID, DP_ID, LINK_ID, GA_ADDRESS, GA_REMOVABLE, GA_FORCED from GROUP_ADDRESS where FN_ID in ({ inFunctions }) and not (GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue})", false))
                    while (!dps.EOF)
                    {
                        var ga = new SpecGroupAddress
                        {
                            FuncId = dps.Int("FN_ID"),
                            DpId = dps.String("DP_ID"),
                            LinkId = dps.Int("LINK_ID"),
                            Value = dps.Int("GA_ADDRESS"),
                            IsRemovable = dps.Bool("GA_REMOVABLE"),
                            IsForced = dps.Bool("GA_FORCED")
                        };
                        // Rewinds the shared orphan-link recordset for every group address row,
                        // because Find moves the cursor forward from its current position.
                        rs.MoveFirst();
                        rs.Find(row => (int)DB.ConvertADOValue(row["LINK_ID"]) == ga.LinkId);
                        // rs is positioned at a matching row when this group address's link is
                        // absent from LINK, so EOF here means the link id was not found among the
                        // orphaned ones; the flag is true only when the link still exists.
                        ga.LinkExists = rs.EOF;

                        Spec.SpecGas.Add(ga);

                        DoProgress(1);
                        m_cancel.ThrowIfCancellationRequested();

                        dps.MoveNext();
                    }
        }


        #region Compose phase support functions
        /// <summary>
        /// Sets progressin the exter world
        /// </summary>
        /// <param name="increment">Increment progress step</param>
        private void DoProgress(int increment = 1)
        {
            m_progress += increment;
            // The value is clamped to the maximum, and a zero maximum is treated as 100 so the
            // division is always defined. For example 7 of 20 reports 35.
            int p = Math.Min(m_progress, m_maxProgress);
            int m = m_maxProgress == 0 ? 100 : m_maxProgress;
            m_progressHandler?.Report(new Tuple<ComputationStep, int>(m_step, (int)((double)p / m * 100)));
        }

        /// <summary>
        /// Sets progress step and reset progress
        /// </summary>
        /// <param name="step"></param>
        private void InitStep(ComputationStep step)
        {
            m_step = step;
            // The counters are reset on every step change, so each step reports its own 0–100%
            // range and sets its own maximum after this call.
            m_progress = m_maxProgress = 0;
            DoProgress(0);
        }
        #endregion


        #region Compose methods

        /// <summary>
        /// Compose interface input linking.
        /// </summary>
        /// <param name="sl">Link to process</param>
        private void ComposeIX(SpecLink sl)
        {
            foreach (SpecLinkedFunction slf in sl.Functions)
                foreach (CandidateDatapoint cdp in slf.Datapoints)
                {
                    if (cdp.Datapoint.IsConnectable && cdp.Datapoint.Flags == DatapointFlag.IX)
                        CreateGroupAddress(cdp);
                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
        }

        /// <summary>
        /// Compose function output linking.
        /// </summary>
        /// <param name="sl">Link to process</param>
        private void ComposeOutputs(SpecLink sl)
        {
            bool added;
            foreach (SpecLinkedFunction slf in sl.Functions)
                foreach (CandidateDatapoint cdp in slf.Datapoints)
                {
                    // Outputs that are already connected are skipped. An output that no existing
                    // address accepts, and that is not killed, opens a new group address.
                    if (cdp.Datapoint.IsConnectable && cdp.Datapoint.IsOutput && !cdp.IsConnected)
                    {
                        added = AddDatapoint(cdp, cdp.LinkId);
                        if (!added && !cdp.IsKilled)
                            CreateGroupAddress(cdp);
                    }
                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
        }


        /// <summary>
        /// Compose function input linking.
        /// </summary>
        /// <param name="sl">Link to process</param>
        private void ComposeInputs(SpecLink sl)
        {
            foreach (SpecLinkedFunction slf in sl.Functions)
                foreach (CandidateDatapoint cdp in slf.Datapoints)
                {
                    // Inputs never create an address. If no output address accepts them, they stay
                    // unwired.
                    if (cdp.Datapoint.IsConnectable && !cdp.Datapoint.IsOutput && cdp.Datapoint.Flags == DatapointFlag.I)
                        AddDatapoint(cdp, cdp.LinkId);
                    DoProgress();
                    m_cancel.ThrowIfCancellationRequested();
                }
        }

        /// <summary>
        /// Adds a datapoint to the group address list. An output datapoint
        /// is added only to the first group address that accepts it.
        /// </summary>
        /// <param name="dp">Datapoint to add</param>
        /// <param name="linkId">link id</param>
        /// <returns>true if datapoint is added</returns>
        private bool AddDatapoint(CandidateDatapoint dp, int linkId)
        {
            if (dp.IsKilled) return false;

            bool added = false;
            foreach (CandidateGroupAddress cga in Spec.Gas)
            {
                if (cga.AddDatapoint(dp, linkId))
                {
                    added = true;
                    // An output stops at the first address that accepts it, so it belongs to at
                    // most one group. An input keeps going and can join every address that accepts
                    // it.
                    if (dp.Datapoint.IsOutput)
                        return true;
                }
            }
            return added;
        }


        /// <summary>
        /// Creates a group address for a given datapoint.
        /// </summary>
        /// <param name="dp">Datapoint for which group address will be created</param>
        private void CreateGroupAddress(CandidateDatapoint dp)
        {
            var g = new CandidateGroupAddress();
            g.AddDatapoint(dp, dp.LinkId);
            Spec.Gas.Add(g);
        }


        /// <summary>
        /// Validates group addresses before resolution of valid address.
        /// </summary>
        private void ValidateGroupAddresses()
        {
            // The loop runs backwards so that RemoveAt does not shift indexes that are still to be
            // visited.
            for (int i = Spec.Gas.Count - 1; i >= 0; i--)
            {
                var cga = Spec.Gas[i];
                if (!cga.Validate())
                {
                    Spec.Gas.RemoveAt(i);
                }
            }
        }

        #endregion


        #region Result generation step

        /// <summary>
        /// Trova gli indirizzi di gruppo già usati e con gli stessi link
        /// ed assegna quegli indirizzi ai gruppi, altrimenti assegna un
        /// indirizzo libero.
        /// </summary>
        private void AssignGroupAddressesValues()
        {
            InitStep(ComputationStep.Assign);
            m_maxProgress = Spec.Gas.Count;

            foreach (CandidateGroupAddress cga in Spec.Gas)
            {
                // A value already used by the same links is reused first. A fresh value comes from
                // the strategy only when none is found, that is when the value stays at zero or
                // below.
                cga.FindValue(Spec.SpecGas);
                if (cga.Value <= 0)
                    cga.Value = GroupAddressValueStrategy.GetValue(cga.Datapoints);
                DoProgress();
                m_cancel.ThrowIfCancellationRequested();
            }
        }

        #endregion


        #region Process step

        /// <summary>
        /// Conferma i risultati all'interno del database.
        /// </summary>
        private void ProcessSpecResults()
        {
            Db.BeginTrans();
            try
            {
                InitStep(ComputationStep.Process);

                var allCompatibleBusDevices = m_inst.GetDevices(DeviceType.Bus).Cast<BusDevice>().Where(d => BusDeviceDesigner.CanHaveGroupAddresses(d));

                // The total covers spec addresses, compatible devices and the datapoints of every
                // candidate address, matching the three DoProgress loops below.
                m_maxProgress = Spec.SpecGas.Count + allCompatibleBusDevices.Count();
                // Add remaining (programmed with a GA that didn't existed before re-computation)
                foreach (CandidateGroupAddress cga in Spec.Gas)
                    m_maxProgress += cga.Datapoints.Count;

                // On cancellation the loops stop, but the work already written is still committed.
                // The exception is thrown only after the commit, at the end of the method.
                bool canceled = false;

                // Aggiorna gli indirizzi di gruppo
                foreach (SpecGroupAddress spec in Spec.SpecGas)
                {
                    if (!spec.IsForced) // Indirizzo forzato dall'utente, quindi non ci guardo nemmeno
                    {
                        // Used address
                        if (spec.IsUsed)
                        {
                            // A reused address that was marked removable is claimed again: it is
                            // kept, taken out of supervision, and moved from its old link id to
                            // the current one.
                            if (spec.IsRemovable)
                            {
                                var ga = new GroupAddress();
                                ga.LoadFromKey(spec.OldLinkId, spec.FuncId, spec.DpId, spec.Value);
                                ga.IsRemovable = false;
                                ga.IsSupervision = false;
                                ga.LinkId = spec.LinkId;
                                ga.Save();
                            }
                        }
                        else
                        // Old address (removed/renamed/disabled link) 
                        if (Spec.Links.ContainsKey(spec.OldLinkId))
                        {
                            var ga = new GroupAddress();
                            ga.LoadFromKey(spec.OldLinkId, spec.FuncId, spec.DpId, spec.Value);
                            ga.IsRemovable = true;
                            ga.Save();
                        }
                    }

                    DoProgress();
                    if (m_cancel.IsCancellationRequested)
                    {
                        canceled = true;
                        break;
                    }
                }

                // Crea gli indirizzi rimanenti (programmati sul dispositivo con un GA nuovo)
                foreach (CandidateGroupAddress cga in Spec.Gas)
                {
                    if (canceled) break;
                    foreach (CandidateDatapoint dp in cga.Datapoints)
                    {
                        // A candidate datapoint whose link, function, datapoint and value already
                        // match a stored address is not written again.
                        bool already = false;
                        foreach (SpecGroupAddress spec in Spec.SpecGas)
                            if (dp.LinkId == spec.LinkId && dp.Function.Id == spec.FuncId && dp.Datapoint.Id == spec.DpId && spec.Value == cga.Value)
                            {
                                already = true;
                                break;
                            }
                        if (!already)
                        {
                            var ga = new GroupAddress();
                            ga.LoadOrCreate(dp.LinkId, dp.Function, dp.Datapoint.Id, cga.Value);
                            ga.Save();
                        }

                        DoProgress();
                        if (m_cancel.IsCancellationRequested)
                        {
                            canceled = true;
                            break;
                        }
                    }
                }

                if (!canceled)
                    ComputeSupervision();

                // Ricava l'elenco dei GA ed aggiorna lo status di comunicabilità dei dispositivi BUS
                var gas = m_inst.GetGroupAddresses(true);
                var copy = new List<GroupAddress>(gas); // Lavora su una copia
                // The loop runs backwards over the original sequence, so RemoveAt on the copy
                // stays aligned with index n-1 while rows are deleted.
                for (int n = gas.Count(); n > 0; n--)
                {
                    GroupAddress ga = gas.ElementAt(n - 1);
                    // A removable address is deleted only when a non-removable row with the same
                    // address, function and datapoint exists, so no wiring is lost.
                    if (ga.IsRemovable && gas.Any(g => g.Address == ga.Address && g.FunctionId == ga.FunctionId && g.DatapointId == ga.DatapointId && !g.IsRemovable))
                    {
                        ga.Delete(); // Database cleanup
                        copy.RemoveAt(n - 1);
                    }
                }
                foreach (BusDevice dev in allCompatibleBusDevices)
                {
                    // A device counts as unconfigured if any of its addresses is unconfigured, or
                    // is configured but still removable, meaning it is waiting for removal.
                    if (copy.Any(ga => ga.DeviceId == dev.Id && (!ga.IsConfigured || (ga.IsConfigured && ga.IsRemovable))))
                        BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Unconfigured, false);
                    else
                        BusDeviceDesigner.SetCommState(dev, BusDeviceCommState.Configured, false);
                    DoProgress();
                }

                // Stato del vecchio supervisore...
                if(m_previousSupervisionGas != null)
                {
                    // Ricava i GA del supervisore aggiornato...
                    var bd = m_inst.GetBusDevices(BusType.SpaceLYnk).FirstOrDefault();
                    var curGas = new ControllerConfigurator(bd).GetGroupAddresses();
                    //...e se ci sono delle differenze porta il supervisore in stato unconfigured
                    if (!curGas.OrderBy(i => i).SequenceEqual(m_previousSupervisionGas.OrderBy(i => i)))
                        InstallationDesigner.SetSupervisionState(m_inst, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
                }

                // Database cleanup
                if (!m_cancel.IsCancellationRequested)
                    ActionLog.RemoveAll();
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
            m_cancel.ThrowIfCancellationRequested();
        }
        #endregion


        #region Computazione degli indirizzi di gruppo per la supervisione

        /// <summary>
        /// Calcola gli indirizzi di gruppo per tutti gli oggetti con supervisione
        /// </summary>
        private void ComputeSupervision()
        {
            // Pulisce indirizzi non utilizzati.
            Db.Exec($"delete from GROUP_ADDRESS where GA_SUPERVISION <> 0 and GA_REMOVABLE <> 0 and GA_CONFIGURED = 0");

            if (ProcessedSupervisionTypes?.Any() != true)
                return;

            var currentSupervisionValues = new List<int>();
            Db.Iterate($"select distinct GA_ADDRESS from GROUP_ADDRESS where GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}",
                rs => currentSupervisionValues.Add(rs.Int("GA_ADDRESS")));

            // Imposta come valori utilizzati quelli della supervisione
            GroupAddressValueStrategy.UsedSupervisionValues = currentSupervisionValues;

            int startGa = GroupAddressValueStrategy.MinSupervisionValue;
            // Supervision rows get synthetic link ids starting at 100000, or just above the
            // highest link id already stored in GROUP_ADDRESS if that is higher. For example, with
            // a maximum of 100042 they start at 100043.
            int startLink = 100000;
            var tmp = Db.Scalar("select max(LINK_ID) from GROUP_ADDRESS");
            if (tmp != null && (int)tmp >= startLink) startLink = (int)tmp + 1;

            // Scansiona tutti i dispositivi
            foreach (BusDevice dev in m_inst.GetDevices(DeviceType.Bus))
            {
                m_cancel.ThrowIfCancellationRequested();

                ComputeSupervision1(dev, null, dev, ref startLink, ref startGa);
                foreach (BusFunction busFunc in dev.GetConfigurableFunctions())
                {
                    m_cancel.ThrowIfCancellationRequested();
                    // Only functions that are linked, or whose channel is hidden from the panel,
                    // are supervised per function. The other functions are reached through the
                    // device-level call above.
                    if (busFunc.IsLinked || !busFunc.Channel.ShowInPanel)
                        ComputeSupervision1(dev, busFunc, busFunc, ref startLink, ref startGa);
                }
            }

            // Scansiona tutti i dispositivi di alimentazione che non sono collegati
            foreach (PowerDevice pow in m_inst.GetDevices(DeviceType.Power).Cast<PowerDevice>().Where(pow => !pow.IsLinked))
            {
                m_cancel.ThrowIfCancellationRequested();

                // BusFunction che rappresenta la funzione di alimentazione
                if (pow.GetWidgetFunction() is BusFunction powWf)
                    ComputeSupervision1((BusDevice)powWf.Device, powWf, pow, ref startLink, ref startGa);
            }
        }

        /// <summary>
        /// Supervisione di un elemento con limitazione di supervisionType
        /// </summary>
        /// <param name="busDev">Installation device that belongs dependency graph</param>
        /// <param name="busFunc">Dependency graph item</param>
        /// <param name="withWidgetGroups">Worker data source</param>
        /// <param name="startLink">Starting link value</param>
        /// <param name="currentGa">Current group address value</param>
        private void ComputeSupervision1(BusDevice busDev, BusFunction busFunc, IWithWidgetGroups withWidgetGroups, ref int startLink, ref int currentGa)
        {
            var swgDps = new List<WidgetGroupTypeDatapoint>();

            foreach (WidgetGroupTypeDatapoint wgtdp in withWidgetGroups.GetSelectedWidgetGroups().Where(swg => ProcessedSupervisionTypes.Contains(swg.WidgetGroup.Def.SupervisionType))
                      .Select(swg => swg.WidgetGroup.Def).SelectMany(wg => wg.Types).SelectMany(wgt => wgt.Datapoints))
            {
                // Datapoints listed by several selected widget groups are deduplicated by
                // datapoint and channel, so each gets one supervision address.
                if (!swgDps.Any(d => d.DpId == wgtdp.DpId && d.ChannelId == wgtdp.ChannelId))
                    swgDps.Add(wgtdp);
            }

            // Aggiorna il database solo se cambia qualcosa
            if (swgDps.Count > 0)
            {
                int oldVal = currentGa;
                foreach (WidgetGroupTypeDatapoint wgtdp in swgDps)
                    ComputeSupervision2(busDev, busFunc, wgtdp, startLink, ref currentGa);

                // Incrementa il gruppo di link solo se sono stati generati indirizzi sulla supervisione
                if (oldVal != currentGa) startLink++;
            }
        }

        /// <summary>
        /// Computes supervision per function
        /// </summary>
        /// <param name="busDev">Device container for function</param>
        /// <param name="busFunc">Function for which GA will be computed</param>
        /// <param name="wgtdp">WidgetGroupTypeDatapoint</param>
        /// <param name="currentGa">Current GA value. Updated with current used value</param>
        private void ComputeSupervision2(BusDevice busDev, BusFunction busFunc, WidgetGroupTypeDatapoint wgtdp, int linkId, ref int currentGa)
        {
            // Controlla se il datapoint definito dal WidgetGroup appartiene al canale
            BusFunction func = busFunc ?? busDev.GetFunction(wgtdp.ChannelId);

            // Verifico che il canale di appartenenza esista - questo perchè alcuni canali possono scomparire se si cambia device (PTM0004 UNI6 Light Push Button con LED unica access ID)
            object tmp4 = Db.Scalar("select DP_ID from DATAPOINT where FN_ID = " + func.Id + " and DP_ID = " + Db.Str(wgtdp.DpId));
            // The datapoint row may be missing after a device change removes channels. In that
            // case nothing is written.
            if (tmp4 != null)
            {
                Datapoint dp = func.Channel.Type.Datapoints.First(d => d.Id == wgtdp.DpId);
                WidgetDatapoint wdp = wgtdp.WidgetGroupType.Type.Datapoints.First(d => d.Id == wgtdp.WidgetDatapoint.Id);

                // Outputs and input widget datapoints can reuse an ordinary address of the
                // datapoint as well as a supervision one. The ordering puts the lower range first.
                // Any other datapoint matches only supervision addresses.
                var rs = (dp.IsOutput || wdp.Flags == WidgetDatapointFlag.I) ?
                    Db.InsertNoAutoIncrement($"select * from GROUP_ADDRESS where DEV_ID = {busDev.Id} and FN_ID = {func.Id} and DP_ID = {Db.Str(dp.Id)} and ((GA_ADDRESS >= {GroupAddressValueStrategy.MinValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxValue}) or (GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue})) order by GA_ADDRESS {(GroupAddressValueStrategy.MinValue <= GroupAddressValueStrategy.MinSupervisionValue ? "asc" : "desc")}")
                    : Db.InsertNoAutoIncrement($"select * from GROUP_ADDRESS where DEV_ID = {busDev.Id} and FN_ID = {func.Id} and DP_ID = {Db.Str(dp.Id)} and GA_ADDRESS >= {GroupAddressValueStrategy.MinSupervisionValue} and GA_ADDRESS <= {GroupAddressValueStrategy.MaxSupervisionValue}");

                using (rs)
                {
                    // If no row matches, a new supervision address is inserted. Otherwise the
                    // existing row is kept and has its removable flag cleared, so the cleanup at
                    // the start of ComputeSupervision spares it.
                    if (rs.EOF)
                    {
                        // Nessun indirizzo filtrato
                        currentGa = GroupAddressValueStrategy.GetSupervisionValue(busFunc, dp, wdp);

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
        #endregion
    }
}
