using System;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
	/// <summary>
	/// Raised by <see cref="PanelCompositionProgress"/> when a <see cref="BusDevice"/> has been created.
	/// </summary>
	public class PanelCompositionDeviceCreatedEventArgs : EventArgs
	{
		public BusDevice BusDevice {  get;  }

		internal PanelCompositionDeviceCreatedEventArgs(BusDevice busDevice)
		{
			BusDevice = busDevice;
		}
	}

	/// <summary>
	/// Raised by <see cref="PanelCompositionProgress"/> when a connection between <see cref="BusFunction"/> and
	/// <see cref="PowerDevice"/> has been created.
	/// </summary>
	public class PanelCompositionConnectionCreatedEventArgs : EventArgs
	{
		public PowerDevice PowerDevice { get; }
		public BusFunction BusFunction { get; }

		internal PanelCompositionConnectionCreatedEventArgs(PowerDevice powerDevice, BusFunction busFunction)
		{
			PowerDevice = powerDevice;
			BusFunction = busFunction;
		}
	}

	/// <summary>
	/// Reports progression of <see cref="PanelBuilder"/> computation.
	/// </summary>
	public sealed class PanelCompositionProgress : IPanelCompositionProgress
	{
		/// <summary>
		/// Fired when a <see cref="BusDevice"/> has been created.
		/// </summary>
		public event EventHandler<PanelCompositionDeviceCreatedEventArgs> DeviceCreated;

		/// <summary>
		/// Fired when a <see cref="PanelConnector"/> associating <see cref="PowerDevice"/> and <see cref="BusFunction"/>
		/// has been created.
		/// </summary>
		public event EventHandler<PanelCompositionConnectionCreatedEventArgs> ConnectionCreated;

		/// <summary>
		/// System.Progress posts to the synchronization context captured at construction, so events
		/// are raised on the thread that created this object.
		/// </summary>
		private System.Progress<object> m_progress;

		/// <summary>
		/// Constructs the object, consumer has to register to event in the UI thread.
		/// </summary>
		public PanelCompositionProgress()
		{
			m_progress = new System.Progress<object>();
			m_progress.ProgressChanged += Progress_ProgressChanged;
		}

		/// <summary>
		/// Reports carry either a bus device or a power device and function pair; anything else
		/// fails the cast.
		/// </summary>
		private void Progress_ProgressChanged(object sender, object e)
		{
			if(e is BusDevice)
				DeviceCreated?.Invoke(this, new PanelCompositionDeviceCreatedEventArgs((BusDevice)e));
			else
			{
				var tuple = (Tuple<PowerDevice, BusFunction>)e;
				ConnectionCreated?.Invoke(this, new PanelCompositionConnectionCreatedEventArgs(tuple.Item1, tuple.Item2));
			}
		}

		/// <summary>
		/// Explicit interface implementation keeps reporting internal to the builder while
		/// consumers only see events.
		/// </summary>
		void IPanelCompositionProgress.ReportCreatedDevice(BusDevice device)
		{
			((IProgress<object>)m_progress).Report(device);
		}

		void IPanelCompositionProgress.ReportCreatedConnection(PowerDevice powerDevice, BusFunction function)
		{
			((IProgress<object>)m_progress).Report(new Tuple<PowerDevice, BusFunction>(powerDevice, function));
		}
	}
}
