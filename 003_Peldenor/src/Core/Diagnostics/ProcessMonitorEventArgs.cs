/*
 * Carries an event type and a CPU usage figure as read-only event data; both are fixed once the
 * constructor assigns them.
 */
using System;

namespace Peldenor.Core.Diagnostics
{
	class ProcessMonitorEventArgs : EventArgs
	{
		ProcessMonitorEventType _eventType;
		int _cpuUsage;

		public ProcessMonitorEventType EventType
		{
			get
			{ 
				return _eventType; 
			}
		}

		public int CpuUsage
		{
			get
			{ 
				return _cpuUsage; 
			}
		}

		public ProcessMonitorEventArgs(ProcessMonitorEventType eventType, int cpuUsage)
		{
			_eventType = eventType;
			_cpuUsage = cpuUsage;
		}
	}
}
