/*
 * Lists the display monitors by having Windows enumerate them and collecting each one's
 * rectangles. GetMonitors resets the shared static list, EnumDisplayMonitors calls MonitorEnum
 * once per monitor, and MonitorEnum appends that monitor's info before the list is copied into the
 * returned array.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace EmergencyNotification
{
    class MonitorUtil
    {
        [DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumDelegate lpfnEnum, IntPtr dwData);
 
        [DllImport("user32.dll")]
        public static extern bool GetMonitorInfo(IntPtr hmon, ref MONITORINFO mi);

		//-------------------------------------------------
		//Callback function that EnumDisplayMonitors invokes
		//for each monitor. Return true to enumerate
		//-------------------------------------------------
		public static bool MonitorEnum(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
		{
			MONITORINFO mi = new MONITORINFO();
			// GetMonitorInfo reads the size field to learn which structure it was given, so it
			// must be set before the call.
			mi.size = (uint)Marshal.SizeOf(mi);
			GetMonitorInfo(hMonitor, ref mi);
			_monitorInfos.Add(mi);   
			return true;
		}
  
		//-------------------------------------------------
		//Return array of MONITORINFO
		//-------------------------------------------------
		public static MONITORINFO[] GetMonitors()
		{
			// A fresh list per call keeps monitors from earlier calls out of the result.
			_monitorInfos = new List<MONITORINFO>();      
 
			//Enumerate monitors, and thereby populating collection
			EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, MonitorEnum,IntPtr.Zero);
			return _monitorInfos.ToArray();
		}
		//-------------------------------------------------
		//Declarations
		//-------------------------------------------------
		public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);
 
		/// <summary>
		/// Sequential layout makes the fields line up, in order, with the native structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MONITORINFO
		{
			public uint size;
			public RECT monitorRect;   
			public RECT workRect;
			public uint flags;        
		}
   
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}   

		private static List<MONITORINFO> _monitorInfos; 
    }
}
