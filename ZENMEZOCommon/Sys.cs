namespace ZENMEZO.Common
{
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

// System functions: program file, version, processes and the device's clock and idle timer.
public static class Sys
{
	[StructLayout(LayoutKind.Sequential)]
	private struct SYSTEMTIME
	{
		public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
	}

	[DllImport("coredll.dll")]
	private static extern bool SetLocalTime(ref SYSTEMTIME st);

	[DllImport("coredll.dll")]
	private static extern void SystemIdleTimerReset();

	// Folder of the assembly's file, ending with the separator, so a file name can be appended.
	public static string GetAssemblyFilePath(Assembly Asm)
	{
		return Path.GetDirectoryName(Asm.Location) + Path.DirectorySeparatorChar;
	}

	public static string GetAssemblyFileShortName(Assembly Asm)
	{
		return Path.GetFileName(Asm.Location);
	}

	public static string GetAssemblyVersion(Assembly Asm)
	{
		return Asm.GetName().Version.ToString();
	}

	// Keeps the device from suspending; where there is no device call nothing happens.
	public static void ResetSystemIdleTimer()
	{
		try
		{
			SystemIdleTimerReset();
		}
		catch (DllNotFoundException) { }
		catch (EntryPointNotFoundException) { }
	}

	// Sets the device clock to the time text the portal sends (dd.MM.yyyy HH:mm:ss).
	// Text that is no time, and systems without the device call, leave the clock alone.
	public static void SetSysTime(string TimeStr)
	{
		DateTime t;
		if (!DateTime.TryParse(TimeStr, new CultureInfo("de-DE"), DateTimeStyles.None, out t))
			return;
		SYSTEMTIME st = new SYSTEMTIME();
		st.Year = (ushort)t.Year;
		st.Month = (ushort)t.Month;
		st.DayOfWeek = (ushort)t.DayOfWeek;
		st.Day = (ushort)t.Day;
		st.Hour = (ushort)t.Hour;
		st.Minute = (ushort)t.Minute;
		st.Second = (ushort)t.Second;
		try
		{
			SetLocalTime(ref st);
		}
		catch (DllNotFoundException) { }
		catch (EntryPointNotFoundException) { }
	}

	// Opens a program, document or address through the shell, without waiting for it.
	public static void StartProcess(string FileName, string Arguments)
	{
		using (Process.Start(new ProcessStartInfo(FileName, Arguments) { UseShellExecute = true }))
		{ }
	}
}
}
