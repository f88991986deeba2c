/*
 * Bit flags selecting which device watcher events are logged; combine them with bitwise OR.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
	[Flags]
	public enum DeviceWatcherLogOptions
	{
		None = 0,
		Start = 0x01,
		Stop = 0x02,
		EnumerationCompleted = 0x04,
		Stopped = 0x08,
		Added = 0x10,
		Removed = 0x20,
		/// <summary>
		/// Every single-event flag together, giving 0x3F.
		/// </summary>
		All = Start | Stop | EnumerationCompleted | Stopped | Added | Removed
	}
}
