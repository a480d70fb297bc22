/*
 * Configures or unloads a bus device through an ETS project manager and reports weighted progress.
 * A public run (ConfigureAsync, ConfigureForTestingAsync, UnloadAsync) starts only in the Waiting
 * state. It clears the ETS project and adds the device through an EtsDeviceGenerator, may set
 * parameters and link datapoints, then, except in testing, starts an ETS download and polls it
 * once a second until an end state is reported. Progress is summed in integer units and reported
 * as a percentage. On any exception, pending ETS operations are canceled and the state returns to
 * Waiting before rethrowing; ApplySuccess and ApplyFailure then record the outcome on the device
 * inside a database transaction.
 */
using NLog;
using Welsaria.Peldenor.Core.Configuration.Ets;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
    public class SModeConfigurator
    {
        private static Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Waiting is the only state in which a public run is accepted; Canceling lasts while
        /// pending ETS operations are being canceled.
        /// </summary>
        private enum ConfigurationState
        {
            Waiting,
            Configuring,
            Canceling,
        }

        /// <summary>
        /// Each value is reported together with a percentage: Configuration from 0 to 100,
        /// ProgrammingMode as 0 when requested and 100 once it is done.
        /// </summary>
        public enum ProgressStep
        {
            Configuration = 1,
            ProgrammingMode = 2,
        }

        /// <summary>
        /// OnEtsDownloadEnded sets this; EtsConfigureAsync and EtsUnloadAsync turn it into a normal
        /// return or an exception.
        /// </summary>
        private enum TerminationState
        {
            NotEnded,
            Success,
            Failed,
            Canceled,
        }

        private BusDevice m_device;

        private ConfigurationState m_configurationState;

        /// <summary>
        /// Denominator of every percentage, set at the start of each run; it is at least 20 because
        /// the fill weight is, so it is never zero.
        /// </summary>
        private int m_maxProgress;

        /// <summary>
        /// Units completed in the current run, clamped to m_maxProgress.
        /// </summary>
        private int m_currentProgress;

        private const int ETS_PROJECT_CLEAR_WEIGHT = 10;

        private const int ETS_DEVICE_CREATE_WEIGHT = 10;

        private const int ETS_DEVICE_SET_PARAM_WEIGHT = 2;

        private const int ETS_DEVICE_SET_DATAPOINT_WEIGHT = 1;

        /// <summary>
        /// Units covering clear, add, parameters and datapoints: 20 plus 2 per active parameter
        /// plus 1 per active datapoint, e.g. 5 parameters and 3 datapoints give 20 + 10 + 3 = 33.
        /// </summary>
        private int m_fillWeight;

        /// <summary>
        /// Units assigned to the ETS download: the fill weight if the individual address is
        /// written, plus four times it if parameters are written.
        /// </summary>
        private int m_etsDownloadWeight;

        /// <summary>
        /// Set only by ConfigureAsync and read by ApplySuccess; UnloadAsync and the testing run
        /// leave the previous value (false before any call).
        /// </summary>
        private bool m_downloadParameters;

        private TerminationState m_terminationState;

        private bool m_isProgModeRequested;

        /// <summary>
        /// Keeps the polling loop running; OnEtsDownloadEnded, the cancel timeout and
        /// CancelConfigurationAsync clear it.
        /// </summary>
        private bool m_isEtsDownloadRunning;

        /// <summary>
        /// Last raw download percentage seen, so each poll adds only the increase since the
        /// previous one.
        /// </summary>
        private int m_etsDownloadProgress;

        private IEtsProjectManager m_etsProjectManager;

        private EtsDeviceGenerator m_deviceGenerator;

        /// <summary>
        /// Checked between steps, so a cancellation takes effect only at those points and while
        /// polling.
        /// </summary>
        private CancellationToken m_cancel;

        private IProgress<Tuple<ProgressStep, int>> m_progress;

        public bool IsConfiguring => m_configurationState == ConfigurationState.Configuring;

        public bool IsCanceling => m_configurationState == ConfigurationState.Canceling;

        public IEnumerable<string> Warnings => m_deviceGenerator.Warnings;

        /// <summary>
        /// SetEtsProjectManager has to run before InitStates, because InitStates reads the
        /// generator's active parameters and datapoints to compute the fill weight.
        /// </summary>
        public SModeConfigurator(BusDevice device)
        {
            m_device = device;
            SetEtsProjectManager(EtsProjectManagerFactory.Create());
            InitStates();
            InitEtsProgress();
        }

        private void SetEtsProjectManager(IEtsProjectManager etsProjectManager)
        {
            m_etsProjectManager = etsProjectManager;
            m_deviceGenerator = new EtsDeviceGenerator(m_device, m_etsProjectManager);
            // Each parameter set and each datapoint linked by the generator advances progress by
            // one unit.
            m_deviceGenerator.ParameterSet += delegate
            {
                UpdateConfigurationProgress(1);
            };
            m_deviceGenerator.DatapointLinked += delegate
            {
                UpdateConfigurationProgress(1);
            };
        }

        /// <summary>
        /// Returns false while a run or cancellation is in progress, and also when the availability
        /// check throws.
        /// </summary>
        public async Task<bool> IsReadyAsync()
        {
            if (m_configurationState == ConfigurationState.Waiting)
            {
                try
                {
                    return await m_etsProjectManager.IsAvailableAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        public async Task<uint> GetSupportedDevicesCountAsync()
        {
            return await m_etsProjectManager.GetSupportedDevicesCount().ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// The flag, token and progress sink are stored only after the state check passes, so a
        /// rejected call leaves the current run's values untouched. Throws
        /// InvalidOperationException when a run is already pending.
        /// </summary>
        public async Task ConfigureAsync(bool withIndividualAddress, bool withParameters, CancellationToken cancel, IProgress<Tuple<ProgressStep, int>> progress)
        {
            if (m_configurationState == ConfigurationState.Waiting)
            {
                // These are stored only once the state check passes, so a rejected call leaves the
                // flag, token and progress sink of the current run untouched.
                m_downloadParameters = withParameters;
                m_cancel = cancel;
                m_progress = progress;
                m_etsDownloadWeight = 0;
                if (withIndividualAddress)
                {
                    m_etsDownloadWeight += m_fillWeight;
                }
                if (withParameters)
                {
                    m_etsDownloadWeight += m_fillWeight * 4;
                }
                // Example: a fill weight of 33 with both options gives a download weight of 33 +
                // 132 = 165 and a maximum of 33 + 165 + 5 = 203.
                m_maxProgress = m_fillWeight + m_etsDownloadWeight + 5;
                EnterConfiguringState();
                try
                {
                    try
                    {
                        await EtsClearAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (InvalidOperationException)
                    {
                        // A clear that fails with InvalidOperationException is reported as an
                        // unavailable bus interface.
                        throw new BusInterfaceNotAvailableException();
                    }
                    m_cancel.ThrowIfCancellationRequested();
                    // The device is added with its configuration loaded only when the individual
                    // address is not being written.
                    await EtsAddDeviceAsync(!withIndividualAddress).ConfigureAwait(continueOnCapturedContext: false);
                    m_cancel.ThrowIfCancellationRequested();
                    if (withParameters)
                    {
                        await m_deviceGenerator.SetParametersAsync().ConfigureAwait(continueOnCapturedContext: false);
                        m_cancel.ThrowIfCancellationRequested();
                        await m_deviceGenerator.LinkDatapointsAsync().ConfigureAwait(continueOnCapturedContext: false);
                        m_cancel.ThrowIfCancellationRequested();
                    }
                    // On success, OnEtsDownloadEnded has already returned the state to Waiting and
                    // reported 100%.
                    await EtsConfigureAsync(withIndividualAddress, withParameters).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception)
                {
                    // Cancels pending ETS work and returns to Waiting before the original
                    // exception is rethrown.
                    await CancelConfigurationAsync().ConfigureAwait(continueOnCapturedContext: false);
                    throw;
                }
                return;
            }
            throw new InvalidOperationException("The configurator has pending operations");
        }

        /// <summary>
        /// The testing run has no ETS download, so the maximum is the fill weight alone, and it
        /// finishes with DoConfigurationSucceeded itself.
        /// </summary>
        public async Task ConfigureForTestingAsync(CancellationToken cancel, IProgress<Tuple<ProgressStep, int>> progress, bool generateGroupAddresses = true, bool clearProject = true)
        {
            if (m_configurationState == ConfigurationState.Waiting)
            {
                m_cancel = cancel;
                m_progress = progress;
                m_maxProgress = m_fillWeight;
                EnterConfiguringState();
                try
                {
                    if (clearProject)
                    {
                        try
                        {
                            await EtsClearAsync().ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (InvalidOperationException)
                        {
                            // A clear that fails is tolerated here; its 10 units are still counted
                            // so that the total can reach the maximum.
                            UpdateConfigurationProgress(10);
                        }
                    }
                    else
                    {
                        UpdateConfigurationProgress(10);
                    }
                    m_cancel.ThrowIfCancellationRequested();
                    await EtsAddDeviceAsync(withConfigurationLoaded: false).ConfigureAwait(continueOnCapturedContext: false);
                    m_cancel.ThrowIfCancellationRequested();
                    LogParametersForTesting();
                    await m_deviceGenerator.SetParametersAsync().ConfigureAwait(continueOnCapturedContext: false);
                    m_cancel.ThrowIfCancellationRequested();
                    if (generateGroupAddresses)
                    {
                        // Group addresses are generated before linking so that the datapoints have
                        // addresses to link to.
                        m_deviceGenerator.GenerateGroupAddressesForTesting();
                    }
                    await m_deviceGenerator.LinkDatapointsAsync().ConfigureAwait(continueOnCapturedContext: false);
                    DoConfigurationSucceeded();
                }
                catch (Exception)
                {
                    await CancelConfigurationAsync().ConfigureAwait(continueOnCapturedContext: false);
                    throw;
                }
                return;
            }
            throw new InvalidOperationException("The configurator has pending operations");
        }

        /// <summary>
        /// Writes one debug line per active parameter in the form "order - channel/definition =
        /// label-or-value (sid = value)", with the channel part only when a channel is set.
        /// </summary>
        private void LogParametersForTesting()
        {
            foreach (EtsDeviceGenerator.ConfigurableParameter activeParameter in m_deviceGenerator.ActiveParameters)
            {
                Parameter def = activeParameter.Parameter.Def;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(activeParameter.Order).Append(" - ");
                if (activeParameter.Parameter.Channel != null)
                {
                    stringBuilder.Append(activeParameter.Parameter.Channel.Id).Append("/");
                }
                stringBuilder.Append(def.Id)
                    .Append(" = ");
                ListItem listItem = def.Type?.ListParameter?.Items.FirstOrDefault((ListItem i) => i.Value == activeParameter.Value);
                if (listItem != null)
                {
                    stringBuilder.Append(LocalizationManager.Label(listItem));
                }
                else
                {
                    stringBuilder.Append(activeParameter.Value);
                }
                stringBuilder.Append(" (")
                    .Append(activeParameter.Sid)
                    .Append(" = ")
                    .Append(activeParameter.Value)
                    .Append(")");
                LOG.Debug(stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Uses a fresh project manager, independent of any configurator instance and its state.
        /// </summary>
        public static async Task ClearProjectAsync()
        {
            await EtsProjectManagerFactory.Create().ClearAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Unloading has no parameter share, so the download weight is the fill weight or 0, and
        /// the device is always added with its configuration loaded.
        /// </summary>
        public async Task UnloadAsync(bool withIndividualAddress, CancellationToken cancel, IProgress<Tuple<ProgressStep, int>> progress)
        {
            if (m_configurationState == ConfigurationState.Waiting)
            {
                m_cancel = cancel;
                m_progress = progress;
                m_etsDownloadWeight = 0;
                if (withIndividualAddress)
                {
                    m_etsDownloadWeight += m_fillWeight;
                }
                // Example: a fill weight of 33 with the individual address gives 33 + 33 + 5 = 71;
                // without it, 33 + 0 + 5 = 38.
                m_maxProgress = m_fillWeight + m_etsDownloadWeight + 5;
                EnterConfiguringState();
                try
                {
                    try
                    {
                        await EtsClearAsync().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (InvalidOperationException)
                    {
                        throw new BusInterfaceNotAvailableException();
                    }
                    m_cancel.ThrowIfCancellationRequested();
                    await EtsAddDeviceAsync(withConfigurationLoaded: true).ConfigureAwait(continueOnCapturedContext: false);
                    m_cancel.ThrowIfCancellationRequested();
                    await EtsUnloadAsync(withIndividualAddress).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception)
                {
                    await CancelConfigurationAsync().ConfigureAwait(continueOnCapturedContext: false);
                    throw;
                }
                return;
            }
            throw new InvalidOperationException("The configurator has pending operations");
        }

        /// <summary>
        /// Both states are written in one transaction; on any exception it is rolled back and the
        /// exception is rethrown.
        /// </summary>
        public void ApplySuccess()
        {
            Db.BeginTrans();
            try
            {
                // With parameters downloaded, the device becomes Configured on both states;
                // otherwise it is only Localized on the bus and Unconfigured for communication.
                if (m_downloadParameters)
                {
                    BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Configured, applyRules: false);
                    BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Configured, true);
                }
                else
                {
                    BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Localized, applyRules: false);
                    BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Unconfigured, true);
                }
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        public void ApplyFailure()
        {
            Db.BeginTrans();
            try
            {
                BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Unconfigured, applyRules: false);
                BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Unconfigured, true);
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Also called after each download, so the fill weight is recomputed from the generator's
        /// current active parameters and datapoints.
        /// </summary>
        private void InitStates()
        {
            m_configurationState = ConfigurationState.Waiting;
            m_terminationState = TerminationState.NotEnded;
            int fillWeight = 20 + m_deviceGenerator.ActiveParameters.Count() * 2 + m_deviceGenerator.ActiveDatapoints.Count();
            m_fillWeight = fillWeight;
            m_currentProgress = 0;
        }

        /// <summary>
        /// Resets progress and reports 0% so that each run starts from an empty bar.
        /// </summary>
        private void EnterConfiguringState()
        {
            m_configurationState = ConfigurationState.Configuring;
            m_terminationState = TerminationState.NotEnded;
            m_currentProgress = 0;
            ReportConfigurationProgress(0, m_maxProgress);
        }

        /// <summary>
        /// Clamps at the maximum: with a maximum of 38 and 35 units done, adding 10 reports 38, not
        /// 45.
        /// </summary>
        private void UpdateConfigurationProgress(int increment)
        {
            m_currentProgress += increment;
            if (m_currentProgress >= m_maxProgress)
            {
                m_currentProgress = m_maxProgress;
            }
            ReportConfigurationProgress(m_currentProgress, m_maxProgress);
        }

        private void DoConfigurationSucceeded()
        {
            EnterWaitingState();
            ReportConfigurationProgress(m_maxProgress, m_maxProgress);
        }

        private void EnterWaitingState()
        {
            m_configurationState = ConfigurationState.Waiting;
        }

        private void ReportConfigurationProgress(int progress, int max)
        {
            // The percentage is truncated, e.g. 50 of 203 units is 24.6, which is reported as 24.
            m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.Configuration, (int)((double)progress / (double)max * 100.0)));
        }

        private void ReportProgrammingModeResquest()
        {
            m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.ProgrammingMode, 0));
        }

        private void ReportProgrammingModeOk()
        {
            m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.ProgrammingMode, 100));
        }

        private async Task EtsClearAsync()
        {
            await m_etsProjectManager.ClearAsync().ConfigureAwait(continueOnCapturedContext: false);
            // Progress is counted only after the clear has completed; if it throws, the 10 units
            // are not added here.
            UpdateConfigurationProgress(10);
        }

        private async Task EtsAddDeviceAsync(bool withConfigurationLoaded)
        {
            await m_deviceGenerator.AddDeviceAsync(null, withConfigurationLoaded).ConfigureAwait(continueOnCapturedContext: false);
            UpdateConfigurationProgress(10);
        }

        private async Task<bool> EtsIsConnectionAvailableAsync()
        {
            return await m_etsProjectManager.IsConnectionAvailableAsync(m_device.Id.ToString()).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Starts the download only after confirming that the connection is available. The
        /// try/finally begins after polling, so InitStates runs only when polling returns normally,
        /// not when it throws OperationCanceledException.
        /// </summary>
        private async Task EtsConfigureAsync(bool withIndividualAddress, bool withParameters)
        {
            m_cancel.ThrowIfCancellationRequested();
            if (!(await EtsIsConnectionAvailableAsync().ConfigureAwait(continueOnCapturedContext: false)))
            {
                throw new BusInterfaceNotAvailableException();
            }
            await m_etsProjectManager.ConfigureAsync(m_device.Id.ToString(), withIndividualAddress, withParameters).ConfigureAwait(continueOnCapturedContext: false);
            await PollEtsDownloadProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                switch (m_terminationState)
                {
                    case TerminationState.Success:
                        return;
                    case TerminationState.Failed:
                        throw new EtsDownloadFailedException(m_device.Id.ToString());
                    case TerminationState.Canceled:
                        throw new EtsDownloadCanceledException();
                    case TerminationState.NotEnded:
                        // Reached when polling stopped without an end state being recorded.
                        throw new Exception("Unexpected termination state");
                }
            }
            finally
            {
                InitStates();
            }
        }

        /// <summary>
        /// Follows the same pattern as EtsConfigureAsync, but starts an unload instead of a
        /// configuration download.
        /// </summary>
        private async Task EtsUnloadAsync(bool withIndividualAddress)
        {
            m_cancel.ThrowIfCancellationRequested();
            if (!(await EtsIsConnectionAvailableAsync().ConfigureAwait(continueOnCapturedContext: false)))
            {
                throw new BusInterfaceNotAvailableException();
            }
            await m_etsProjectManager.UnloadAsync(m_device.Id.ToString(), withIndividualAddress).ConfigureAwait(continueOnCapturedContext: false);
            await PollEtsDownloadProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                switch (m_terminationState)
                {
                    case TerminationState.Success:
                        return;
                    case TerminationState.Failed:
                        throw new EtsDownloadFailedException(m_device.Id.ToString());
                    case TerminationState.Canceled:
                        throw new EtsDownloadCanceledException();
                    case TerminationState.NotEnded:
                        throw new Exception("Unexpected termination state");
                }
            }
            finally
            {
                InitStates();
            }
        }

        /// <summary>
        /// The finally block makes sure the state returns to Waiting even if canceling the ETS
        /// operations throws.
        /// </summary>
        private async Task CancelConfigurationAsync()
        {
            try
            {
                m_configurationState = ConfigurationState.Canceling;
                m_terminationState = TerminationState.NotEnded;
                // Clearing the running flag makes an active polling loop stop at its next check.
                if (m_isEtsDownloadRunning)
                {
                    m_isEtsDownloadRunning = false;
                    m_isProgModeRequested = false;
                }
                await m_etsProjectManager.CancelPendingOperationsAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                EnterWaitingState();
            }
        }

        /// <summary>
        /// Polls every 1000 ms; Unknown means the download is still in progress.
        /// </summary>
        private async Task PollEtsDownloadProgressAsync()
        {
            m_isEtsDownloadRunning = true;
            m_isProgModeRequested = false;
            m_etsDownloadProgress = 0;
            bool cancelling = false;
            int cancellingTries = 0;
            while (m_isEtsDownloadRunning)
            {
                await Task.Delay(1000).ConfigureAwait(continueOnCapturedContext: false);
                DownloadTerminationState state = await m_etsProjectManager.GetConfigurationTerminationStateAsync().ConfigureAwait(continueOnCapturedContext: false);
                switch (state)
                {
                    case DownloadTerminationState.Success:
                    case DownloadTerminationState.Canceled:
                    case DownloadTerminationState.Failure:
                        OnEtsDownloadEnded(state);
                        break;

                    case DownloadTerminationState.Unknown:
                        // After asking ETS to cancel, up to 5 more Unknown polls (about five
                        // seconds) are waited for an end state; until then progress is still read
                        // below.
                        if (cancelling)
                        {
                            cancellingTries++;
                            if (cancellingTries >= 5)
                            {
                                // Stops the polling loop so that the cancellation is thrown
                                // below.
                                m_isEtsDownloadRunning = false;
                                break;
                            }
                        }
                        else if (m_cancel.IsCancellationRequested)
                        {
                            cancelling = true;
                            // A cancellation is sent to ETS only once; the loop keeps polling for
                            // an end state afterwards.
                            await m_etsProjectManager.CancelPendingOperationsAsync();
                            break;
                        }
                        int progress = await m_etsProjectManager.GetConfigurationProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
                        // A progress of -100 is treated as a request for programming mode rather
                        // than as a percentage.
                        if (progress == -100)
                        {
                            OnProgModeRequested();
                        }
                        else
                        {
                            // The first ordinary progress value after a request reports that
                            // programming mode is done.
                            if (m_isProgModeRequested)
                            {
                                OnProgModeOk();
                            }
                            OnEtsDownloadProgressUpdate(progress);
                        }
                        break;
                }
            }
            // Once cancellation has been requested, this throws even if ETS then reported Success,
            // Failure or Canceled.
            if (cancelling)
            {
                throw new OperationCanceledException();
            }
        }

        private void InitEtsProgress()
        {
            m_isEtsDownloadRunning = false;
            m_isProgModeRequested = false;
        }

        /// <summary>
        /// Adds only the increase scaled to the download weight, e.g. weight 165 with the progress
        /// going from 40 to 60 adds floor(20 * 165 / 100) = 33 units. A decrease adds nothing.
        /// Rounding down can leave the total short, but success reports 100% anyway.
        /// </summary>
        private void OnEtsDownloadProgressUpdate(int progress)
        {
            int rawProgress = Math.Max(progress - m_etsDownloadProgress, 0);
            // This is reset when polling starts, so each download counts from 0.
            m_etsDownloadProgress = progress;
            UpdateConfigurationProgress((int)Math.Floor((float)rawProgress * (float)m_etsDownloadWeight / 100f));
        }

        /// <summary>
        /// Reports the request only once, however many polls repeat it.
        /// </summary>
        private void OnProgModeRequested()
        {
            if (!m_isProgModeRequested)
            {
                m_isProgModeRequested = true;
                ReportProgrammingModeResquest();
            }
        }

        private void OnProgModeOk()
        {
            m_isProgModeRequested = false;
            ReportProgrammingModeOk();
        }

        /// <summary>
        /// Stops the polling loop and records the outcome; only Success reports 100%, while the
        /// other outcomes just return to Waiting.
        /// </summary>
        private void OnEtsDownloadEnded(DownloadTerminationState state)
        {
            m_isEtsDownloadRunning = false;
            m_isProgModeRequested = false;
            switch (state)
            {
                case DownloadTerminationState.Success:
                    m_terminationState = TerminationState.Success;
                    DoConfigurationSucceeded();
                    break;
                case DownloadTerminationState.Canceled:
                    m_terminationState = TerminationState.Canceled;
                    EnterWaitingState();
                    break;
                case DownloadTerminationState.Failure:
                    m_terminationState = TerminationState.Failed;
                    EnterWaitingState();
                    break;
                case DownloadTerminationState.Unknown:
                    m_terminationState = TerminationState.NotEnded;
                    EnterWaitingState();
                    break;
            }
        }
    }
}
