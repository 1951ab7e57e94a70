namespace ZENMEZO.Common
{
using Microsoft.Win32;

// Starts the device's navigation program, set up in the registry under
// HKEY_CURRENT_USER\Software\ZENMEZO\Navigation, value Program (file to start).
public class Navigation
{
	public void StartNavigation()
	{
		string prog = Registry.GetValue(@"HKEY_CURRENT_USER\Software\ZENMEZO\Navigation", "Program", "") as string;
		if (string.IsNullOrEmpty(prog))
			MessageDlg.ShowMessage("Es ist kein Navigationsprogramm eingerichtet!");
		else
			Sys.StartProcess(prog, "");
	}
}
}
