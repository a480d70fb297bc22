/*
 * Drives one bus device through a sequence of ETS project steps: clear the project, add the
 * device, set parameters and link datapoints, then download or unload and poll ETS until it ends.
 * Each public operation starts only from Waiting and moves to Configuring. It returns to Waiting
 * on success, on ETS termination, or on any exception, which also cancels pending ETS work.
 * Progress from every step is summed in weighted units against a per-run maximum and reported as a
 * percentage. Programming-mode requests from ETS are reported as a separate step. ApplySuccess and
 * ApplyFailure write the outcome to the device's bus and communication states inside a database
 * transaction.
 */
using Welsaria.Peldenor.Core.Configuration.Ets;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Welsaria.Peldenor.Core.Configuration.SMode
{
	public class SModeConfigurator
	{
		/// <summary>
		/// Holds the outcome of the last ETS download or unload as read by the polling loop;
		/// EtsConfigureAsync and EtsUnloadAsync turn it into a normal return or an exception.
		/// </summary>
		private enum TerminationState
		{
			NotEnded,
			Success,
			Failed,
			Canceled
		}

		/// <summary>
		/// Guards against re-entry: every public operation checks for Waiting before it starts.
		/// </summary>
		private enum ConfigurationState
		{
			Waiting,
			Configuring,
			Canceling
		}

		/// <summary>
		/// This is the first item of each reported tuple. Configuration carries a 0-100 percentage,
		/// and ProgrammingMode carries 0 when ETS asks for programming mode and 100 once it
		/// proceeds.
		/// </summary>
		public enum ProgressStep
		{
			Configuration = 1,
			ProgrammingMode,
		}

		private static readonly NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();
		private readonly BusDevice m_device;
		private ConfigurationState m_configurationState;
              // Corresponds to 100% progress
		private int m_maxProgress;
		private int m_currentProgress;
		/// <summary>
		/// These are progress units: clearing and device creation count 10 each, and in the fill
		/// weight each active parameter counts 2 and each active datapoint counts 1.
		/// </summary>
		private const int ETS_PROJECT_CLEAR_WEIGHT = 10;
		private const int ETS_DEVICE_CREATE_WEIGHT = 10;
		private const int ETS_DEVICE_SET_PARAM_WEIGHT = 2;
		private const int ETS_DEVICE_SET_DATAPOINT_WEIGHT = 1;
              // Weight to apply to architecture fill in ets
              // Must be initialized when all the characteristic values are known (eg parameters)
		private int m_fillWeight;
              // Weight to apply to ETS download process
              // Must be initialized according to characteristic values (eg Individual Address / parameters)
		private int m_etsDownloadWeight;
		/// <summary>
		/// Only ConfigureAsync sets this; ApplySuccess uses it to choose between the Configured and
		/// Localized states.
		/// </summary>
		private bool m_downloadParameters;
              // State of the configuration sequence
		private TerminationState m_terminationState;
		/// <summary>
		/// Stays true from ETS reporting -100 until the next ordinary progress value, so each
		/// programming-mode request is reported once.
		/// </summary>
		private bool m_isProgModeRequested;
		/// <summary>
		/// Keeps the polling loop running; OnEtsDownloadEnded and CancelConfigurationAsync clear
		/// it.
		/// </summary>
		private bool m_isEtsDownloadRunning;
		/// <summary>
		/// Stores the last raw ETS percentage, so each update adds only the difference.
		/// </summary>
		private int m_etsDownloadProgress;
		private IEtsProjectManager m_etsProjectManager;
		private EtsDeviceGenerator m_deviceGenerator;
		/// <summary>
		/// Token of the running operation; it is checked between steps and also read inside the
		/// polling loop.
		/// </summary>
		private CancellationToken m_cancel;
              private IProgress<Tuple<ProgressStep, int>> m_progress;

		public bool IsConfiguring => m_configurationState == ConfigurationState.Configuring;

		public bool IsCanceling => m_configurationState == ConfigurationState.Canceling;

		/// <summary>
		/// Returns the warnings the device generator collected while it built the ETS device.
		/// </summary>
		public System.Collections.Generic.IEnumerable<string> Warnings => m_deviceGenerator.Warnings;

		// 1. INITIALIZATION

              public SModeConfigurator(BusDevice device)
		{
			m_device = device;
			// The generator must exist before InitStates runs, because InitStates counts the
			// generator's active parameters and datapoints to compute the fill weight.
			SetEtsProjectManager(EtsProjectManagerFactory.Create());
			InitStates();
			InitEtsProgress();
		}

		private void SetEtsProjectManager(IEtsProjectManager etsProjectManager)
		{
			m_etsProjectManager = etsProjectManager;
			m_deviceGenerator = new EtsDeviceGenerator(m_device, m_etsProjectManager);
			// Each parameter written adds one unit and each linked datapoint adds
			// ETS_DEVICE_SET_DATAPOINT_WEIGHT, which moves the bar forward during parameter
			// setting and datapoint linking.
			m_deviceGenerator.ParameterSet += (o, e) => UpdateConfigurationProgress(1);
			m_deviceGenerator.DatapointLinked += (o, e) => UpdateConfigurationProgress(ETS_DEVICE_SET_DATAPOINT_WEIGHT);
		}

              /* CHECK AVAILABILITY */
	
		public async Task<bool> IsReadyAsync()
		{
			// Returns false while an operation is running, and also when the availability check
			// throws.
			if (m_configurationState == ConfigurationState.Waiting)
			{
                             try
				{
					return await m_etsProjectManager.IsAvailableAsync().ConfigureAwait(false);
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
			return await m_etsProjectManager.GetSupportedDevicesCount().ConfigureAwait(false);
		}

              /* CONFIGURE */

              // with Individual Address and Parameters = Ets Download
              // with Serial Number == false => Virtual Mode
              // with Serial Number == true => NORMAL WITH KNX SERIAL NUMBER
		public async Task ConfigureAsync(
			bool withIndividualAddress,
			bool withParameters,
			bool withSerialNumber,
			CancellationToken cancel,
			IProgress<Tuple<ProgressStep, int>> progress,
			string fallbackConnection
			)
		{
			// The fallback connection is set through a separately created project manager before
			// the run starts.
			await SetFallbackConnection(fallbackConnection).ConfigureAwait(false);
			await ConfigureAsync(withIndividualAddress, withParameters, withSerialNumber, cancel, progress).ConfigureAwait(false);
		}

		public async Task ConfigureAsync(
			bool withIndividualAddress,
			bool withParameters,
			bool withSerialNumber,
			CancellationToken cancel,
			IProgress<Tuple<ProgressStep, int>> progress
			)
		{
			// A new operation starts only from Waiting; otherwise InvalidOperationException is
			// thrown, and the running operation keeps its flag, token and progress sink.
			if (m_configurationState == ConfigurationState.Waiting)
			{
				m_downloadParameters = withParameters;

				m_cancel = cancel;
				m_progress = progress;

                             // Compute ets download specific progress parts
				m_etsDownloadWeight = 0;
				// Example with 5 active parameters and 3 datapoints: the fill weight is
				// 10+10+5*2+3 = 33. With both flags set, the download weight is 33+132 = 165 and
				// the maximum is 33+165+5 = 203.
				if (withIndividualAddress) m_etsDownloadWeight += m_fillWeight;
				if (withParameters) m_etsDownloadWeight += m_fillWeight * 4;

                             // The max progress, ie what "100%" means
				// i.e. sum of parts computed above
                             m_maxProgress = m_fillWeight + m_etsDownloadWeight + 5;

                             EnterConfiguringState();

                             try
				{
                                   /* Computes global progress */
                                   // (call it GLOBAL WORKFLOW DEFINED AS {OPERATION1, OPERATION2, OPERATION3, OPERATION4,}
                                   // with each operation being an Async

                                   // OPERATION 1 - CLEAR
                                   try
						{
                                         await EtsClearAsync().ConfigureAwait(false);
						}
					catch (InvalidOperationException)
					{
						// A clearing failure reaches callers as an unavailable bus interface.
						throw new BusInterfaceNotAvailableException();
					}

					m_cancel.ThrowIfCancellationRequested();

                                   // OPERATION 2 - ADD DEVICE
					await EtsAddDeviceAsync(!withIndividualAddress, withSerialNumber).ConfigureAwait(false);

					m_cancel.ThrowIfCancellationRequested();

                                   // OPERATIONS 3 and 4
					if (withParameters)
					{
                                         // OPERATION 3 - sets the parameters
						await m_deviceGenerator.SetParametersAsync().ConfigureAwait(false);

						m_cancel.ThrowIfCancellationRequested();

                                         // OPERATION 4 - 1 waiting
                                         // Creates the DataPoint (1 per dataPoint)
						await m_deviceGenerator.LinkDatapointsAsync().ConfigureAwait(false);

						m_cancel.ThrowIfCancellationRequested();
					}

					// Only this last step reaches the device: it starts the ETS download, polls
					// until ETS ends, and resets the states afterwards.
					await EtsConfigureAsync(withIndividualAddress, withParameters).ConfigureAwait(false);

				}
				catch (Exception)
				{
					// Any failure, cancellation included, cancels pending ETS work and returns to
					// Waiting before the original exception is rethrown.
					await CancelConfigurationAsync().ConfigureAwait(false);
					throw;
				}
			}
			else
			{
				throw new InvalidOperationException("The configurator has pending operations");
			}
		}

		public async Task ConfigureForTestingAsync(
			CancellationToken cancel,
			IProgress<Tuple<ProgressStep, int>> progress,
			bool generateGroupAddresses = true,
			bool clearProject = true
			)
		{

			if (m_configurationState == ConfigurationState.Waiting)
			{
				m_cancel = cancel;
				m_progress = progress;

				// The max progress, ie what "100%" means
				m_maxProgress = m_fillWeight;

				// A testing run has no download step, so its maximum is the fill weight alone, and
				// the run finishes through DoConfigurationSucceeded instead of polling.
				EnterConfiguringState();

				try
				{
					if (clearProject)
					{
						try
						{
							await EtsClearAsync().ConfigureAwait(false);
						}
						catch (InvalidOperationException)
						{
							// Unlike ConfigureAsync, a clearing failure is ignored here and its
							// units are still counted, the same as when clearing is skipped.
							UpdateConfigurationProgress(ETS_PROJECT_CLEAR_WEIGHT);
						}
					}
					else
					{
						UpdateConfigurationProgress(ETS_PROJECT_CLEAR_WEIGHT);
					}

					m_cancel.ThrowIfCancellationRequested();

					await EtsAddDeviceAsync(false, false).ConfigureAwait(false);

					m_cancel.ThrowIfCancellationRequested();

					LogParametersForTesting();
					await m_deviceGenerator.SetParametersAsync().ConfigureAwait(false);

					m_cancel.ThrowIfCancellationRequested();

					if (generateGroupAddresses)
					{
						// This step is optional and runs before the datapoints are linked.
						m_deviceGenerator.GenerateGroupAddressesForTesting();
					}

					await m_deviceGenerator.LinkDatapointsAsync().ConfigureAwait(false);

					// No ETS download follows, so success is signaled here: the state returns to
					// Waiting and 100% is reported.
					DoConfigurationSucceeded();
				}
				catch (Exception)
				{
					await CancelConfigurationAsync().ConfigureAwait(false);
					throw;
				}
			}
			else
			{
				throw new InvalidOperationException("The configurator has pending operations");
			}
		}

		private void LogParametersForTesting()
		{
			// Writes one debug line per active parameter, shaped like "3 - C1/P7 = On (S12 = 1)".
			// The channel part appears only when there is a channel, and the label appears only
			// for list items.
			foreach (var param in m_deviceGenerator.ActiveParameters)
			{
				var def = param.Parameter.Def;

				var message = new StringBuilder();

				message.Append(param.Order).Append(" - ");
				if (param.Parameter.Channel != null) message.Append(param.Parameter.Channel.Id).Append("/");
				message.Append(def.Id).Append(" = ");
				var item = def.Type?.ListParameter?.Items.FirstOrDefault(i => i.Value == param.Value);
				if (item != null)
				{
					message.Append(Library.Catalog.LocalizationManager.Label(item));
				}
				else
				{
					message.Append(param.Value);
				}
				message.Append(" (").Append(param.Sid).Append(" = ").Append(param.Value).Append(")");

				LOG.Debug(message.ToString());
			}
		}

		// 2. ADDITIONAL CONFIGURATION OPERATIONS

		public static Task ClearProjectAsync()
		{
			// These static helpers each use a fresh manager from the factory and never touch any
			// configurator instance.
			var etsProjectManager = EtsProjectManagerFactory.Create();
			return etsProjectManager.ClearAsync();
		}

		public static Task SetFallbackConnection(string connection)
		{
			var etsProjectManager = EtsProjectManagerFactory.Create();
			return etsProjectManager.SetFallbackConnection(connection);
		}

		// 3. UNLOAD

		public async Task UnloadAsync(
		  bool withIndividualAddress,
		  CancellationToken cancel,
		  IProgress<Tuple<ProgressStep, int>> progress
		)
		{
			if (m_configurationState == ConfigurationState.Waiting)
			{
				m_cancel = cancel;
				m_progress = progress;

				// Compute ets download specific progress parts
				m_etsDownloadWeight = 0;
				// Unloading downloads no parameters, so only the individual address adds to the
				// download weight; the maximum keeps the same extra 5 as ConfigureAsync.
				if (withIndividualAddress) m_etsDownloadWeight += m_fillWeight;

				// The max progress, ie what "100%" means
				m_maxProgress = m_fillWeight + m_etsDownloadWeight + 5;

				EnterConfiguringState();

				try
				{
					// OPERATION 1
					try
					{
						await EtsClearAsync().ConfigureAwait(false);
					}
					catch (InvalidOperationException)
					{
						throw new BusInterfaceNotAvailableException();
					}

					m_cancel.ThrowIfCancellationRequested();

					// OPERATION 2
					await EtsAddDeviceAsync(true, false).ConfigureAwait(false);

					m_cancel.ThrowIfCancellationRequested();

					// The device has just been added with configuration loaded and without serial
					// number. This call asks ETS to unload it and waits for the result the same
					// way a download does.
					await EtsUnloadAsync(withIndividualAddress).ConfigureAwait(false);
				}
				catch (Exception)
				{
					await CancelConfigurationAsync().ConfigureAwait(false);
					throw;
				}
			}
			else
			{
				throw new InvalidOperationException("The configurator has pending operations");
			}
		}

		// 4. CATCH CONFIGURATION STATUS
		public void ApplySuccess()
		{
			// Both state writes commit together or roll back together, and the exception is
			// rethrown after the rollback.
			Db.BeginTrans();

			try
			{
				// The flag keeps its value from the last ConfigureAsync and is false until one has
				// run.
				if (m_downloadParameters) // with parameters
				{
					BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Configured, false);
					BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Configured, true);
				}
				else // without parameters
				{
					BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Localized, false);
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
				BusDeviceDesigner.SetBusState(m_device, BusDeviceBusState.Unconfigured, false);
				BusDeviceDesigner.SetCommState(m_device, BusDeviceCommState.Unconfigured, true);

				Db.CommitTrans();
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}

		// 5. STATE INITIALIZATION
		private void InitStates()
		{
			m_configurationState = ConfigurationState.Waiting;
			m_terminationState = TerminationState.NotEnded;
			// Recomputed each time the states reset, from the generator's current active
			// parameters and datapoints; the result is at least 20, so a maximum built from it is
			// never zero.
			m_fillWeight = ETS_PROJECT_CLEAR_WEIGHT + ETS_DEVICE_CREATE_WEIGHT
				+ (m_deviceGenerator.ActiveParameters.Count() * ETS_DEVICE_SET_PARAM_WEIGHT)
				+ m_deviceGenerator.ActiveDatapoints.Count();
			m_currentProgress = 0;
		}

		private void EnterConfiguringState()
		{
			m_configurationState = ConfigurationState.Configuring;
			m_terminationState = TerminationState.NotEnded;
			m_currentProgress = 0;
			// Reports 0% at the start of the run, so m_maxProgress must already be set for this
			// run.
			ReportConfigurationProgress(0, m_maxProgress);
		}

		private void UpdateConfigurationProgress(int increment)
		{
                  // Increment progress by N
			m_currentProgress += increment;
                  // Another solution is to use Math.Min(m_currentProgress, m_maxProgress)
			if (m_currentProgress >= m_maxProgress)
			{
				// Clamped so that over-counted units never report more than 100%.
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
			// The percentage is truncated to an integer: 33 of 203 units gives 16.25, which is
			// reported as 16.
			m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.Configuration, (int)(((double)progress) / ((double)max) * 100)));
		}

		private void ReportProgrammingModeResquest()
		{
			m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.ProgrammingMode, 0));
		}

		private void ReportProgrammingModeOk()
		{
			m_progress?.Report(new Tuple<ProgressStep, int>(ProgressStep.ProgrammingMode, 100));
		}

	    /* FIRST SEQUENCE OF ACTION ON KNX SOFTWARE (ETS 6) */
		private async Task EtsClearAsync()
		{
			await m_etsProjectManager.ClearAsync().ConfigureAwait(false);

			UpdateConfigurationProgress(ETS_PROJECT_CLEAR_WEIGHT);
	    }

		private async Task EtsAddDeviceAsync(bool withConfigurationLoaded, bool withSerialNumber)
		{
			await m_deviceGenerator.AddDeviceAsync(null, withConfigurationLoaded, withSerialNumber).ConfigureAwait(false);
			UpdateConfigurationProgress(ETS_DEVICE_CREATE_WEIGHT);
		}

	    /* COMMON OPTION REQUIRED IN EVERY ETS DOWNLOAD & UNLOAD : ACCESSIBILITY OF BUS */

		private async Task<bool> EtsIsConnectionAvailableAsync()
		{
			// ETS identifies the device by its id as a string, both here and in the configure,
			// unload and failure-message calls.
			return await m_etsProjectManager.IsConnectionAvailableAsync(m_device.Id.ToString()).ConfigureAwait(false);
		}

	    /* SECOND SEQUENCE OF ACTION ON KNX SOFTWARE (ETS 6) */

		private async Task EtsConfigureAsync(bool withIndividualAddress, bool withParameters)
		{
			// A cancellation requested after the last step stops the run before any download is
			// started.
			m_cancel.ThrowIfCancellationRequested();

			var connectionAvailable = await EtsIsConnectionAvailableAsync().ConfigureAwait(false);
			if (!connectionAvailable)
			{
				// Thrown when ETS reports no connection for the device, before any download is
				// requested.
				throw new BusInterfaceNotAvailableException();
			}

              // INIT POLLING BEFORE ETS DOWLOAD
			await m_etsProjectManager.ConfigureAsync(m_device.Id.ToString(), withIndividualAddress, withParameters).ConfigureAwait(false);
              // UPDATE DOWLOAD STATE DURING POLLING 
			await PollEtsDownloadProgressAsync().ConfigureAwait(false);

			// The try starts only after polling. If polling throws, InitStates is skipped here and
			// the caller's catch returns the state to Waiting.
			try
			{
				switch (m_terminationState)
				{
					case TerminationState.Success:
					// Success returns normally, because DoConfigurationSucceeded already reported
					// 100% during polling.
					default:
						return;

					case TerminationState.Canceled:
						throw new EtsDownloadCanceledException();

					case TerminationState.Failed:
						// The failure text is fetched from ETS and placed in the exception.
						string message = await m_etsProjectManager.GetConfigurationTerminationMessageAsync().ConfigureAwait(false);
						throw new EtsDownloadFailedException(m_device.Id.ToString(), message);

					case TerminationState.NotEnded:
						// Polling ends only through an ended state or a cancel timeout, and the
						// timeout throws first, so reaching NotEnded here is treated as an error.
						throw new Exception("Unexpected termination state");
				}
			}
			finally
			{
				// Restores Waiting, clears the termination state and recomputes the fill weight,
				// whatever the outcome.
				InitStates();
			}
		}

		private async Task EtsUnloadAsync(bool withIndividualAddress)
		{
			m_cancel.ThrowIfCancellationRequested();

			var connectionAvailable = await EtsIsConnectionAvailableAsync().ConfigureAwait(false);
			if (!connectionAvailable)
			{
				throw new BusInterfaceNotAvailableException();
			}

			// Same flow as EtsConfigureAsync, except that ETS is asked to unload the device
			// instead of downloading to it.
			await m_etsProjectManager.UnloadAsync(m_device.Id.ToString(), withIndividualAddress).ConfigureAwait(false);
			await PollEtsDownloadProgressAsync().ConfigureAwait(false);
			try
			{
				switch (m_terminationState)
				{
					case TerminationState.Success:
					default:
						return;

					case TerminationState.Canceled:
						throw new EtsDownloadCanceledException();

					case TerminationState.Failed:
						string message = await m_etsProjectManager.GetConfigurationTerminationMessageAsync().ConfigureAwait(false);
						throw new EtsDownloadFailedException(m_device.Id.ToString(), message);

					case TerminationState.NotEnded:
						throw new Exception("Unexpected termination state");
				}
			}
			finally
			{
				InitStates();
			}
		}

		/* VALIDATION & ABBORT */
	
		private async Task CancelConfigurationAsync()
		{
			try
			{
				// IsCanceling reports true while ETS cancels its pending operations.
				m_configurationState = ConfigurationState.Canceling;
				m_terminationState = TerminationState.NotEnded;

				if (m_isEtsDownloadRunning)
				{
					m_isEtsDownloadRunning = false;
					m_isProgModeRequested = false;
				}

				await m_etsProjectManager.CancelPendingOperationsAsync().ConfigureAwait(false);
			}
			finally
			{
				// Waiting is restored even if the ETS cancel call throws.
				EnterWaitingState();
			}
		}

		private async Task PollEtsDownloadProgressAsync()
		{
			m_isEtsDownloadRunning = true;
			m_isProgModeRequested = false;
			m_etsDownloadProgress = 0;

			bool cancelling = false;
			int cancellingTries = 0;

              // POLLING LOOP
			while (m_isEtsDownloadRunning)
			{
				// ETS is polled once per second.
				await Task.Delay(1000).ConfigureAwait(false);

				DownloadTerminationState terminationState = await m_etsProjectManager.GetConfigurationTerminationStateAsync().ConfigureAwait(false);
				if (terminationState == DownloadTerminationState.NotEnded)
				{
					if (cancelling)
					{
						cancellingTries++;
						// After a cancel request, the loop allows at most five more NotEnded
						// polls, about five seconds, and then gives up.
						if (cancellingTries >= 5)
						{
							// Cancel takes too much time, exit loop
							break;
						}
					}
					else if (m_cancel.IsCancellationRequested)
					{
						cancelling = true;
						// The cancel is sent only once. The poll that sends it skips the progress
						// read, but later polls still read and report progress.
						await m_etsProjectManager.CancelPendingOperationsAsync().ConfigureAwait(false);
						continue;
					}

					int progress = await m_etsProjectManager.GetConfigurationProgressAsync().ConfigureAwait(false);
					// ETS reports -100 while it waits for the device to enter programming mode.
					if (progress == -100)
					{
						OnProgModeRequested();
					}
					else
					{
						if (m_isProgModeRequested)
						{
							// The first ordinary value after a programming-mode request reports
							// ProgrammingMode at 100.
							OnProgModeOk();
						}
						OnEtsDownloadProgressUpdate(progress);
					}
				}
				else if (terminationState == DownloadTerminationState.Success
					|| terminationState == DownloadTerminationState.Canceled
					|| terminationState == DownloadTerminationState.Failed)
				{
					// Force 100% progress just in case unmanaged progress information
					// was received previously
					OnEtsDownloadEnded(terminationState);
				}
			}

			// Once a cancel was sent, OperationCanceledException is thrown, even if ETS ended with
			// Success.
			if (cancelling)
			{
				// Report cancellation by exception
				throw new OperationCanceledException();
			}

		}

		private void InitEtsProgress()
		{
			m_isEtsDownloadRunning = false;
			m_isProgModeRequested = false;
		}

		private void OnEtsDownloadProgressUpdate(int progress)
		{
			// Example with a download weight of 165: ETS moving from 0 to 40 adds floor(40*1.65) =
			// 66 units, and moving from 40 to 41 adds floor(1.65) = 1. A value that goes backwards
			// adds nothing.
			int increment = Math.Max(progress - m_etsDownloadProgress, 0);
			m_etsDownloadProgress = progress;

			UpdateConfigurationProgress((int)Math.Floor(increment * (float)m_etsDownloadWeight / 100.0f));
		}

		private void OnProgModeRequested()
		{
			// Only the first of consecutive -100 values is reported.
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

		private void OnEtsDownloadEnded(DownloadTerminationState state)
		{
			// Clearing this flag ends the polling loop after the current iteration.
			m_isEtsDownloadRunning = false;
			m_isProgModeRequested = false;

			switch (state)
			{
				case DownloadTerminationState.Success:
					m_terminationState = TerminationState.Success;
					// Success returns to Waiting and reports 100%, even when the floored
					// increments fell short of the maximum.
					DoConfigurationSucceeded();
					break;

				case DownloadTerminationState.Canceled:
					m_terminationState = TerminationState.Canceled;
					EnterWaitingState();
					break;

				case DownloadTerminationState.Failed:
					m_terminationState = TerminationState.Failed;
					EnterWaitingState();
					break;

				case DownloadTerminationState.NotEnded:
					m_terminationState = TerminationState.NotEnded;
					EnterWaitingState();
					break;
			}
		}
	}

	/// <summary>
	/// Thrown when ETS reports that a download or unload ended as Canceled.
	/// </summary>
	[Serializable]
	public class EtsDownloadCanceledException : Exception
	{
		public EtsDownloadCanceledException() { }
	}


}
