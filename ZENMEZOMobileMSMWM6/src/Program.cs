/*
 * Entry point that runs MainForm as the application's message loop.
 */
using System;
using System.Windows.Forms;
using ZENMEZO.Common;

namespace ZENMEZO.Mobile.MSMWM6
{
	static class Program
	{
		[MTAThread]
		static void Main()
		{
            Application.Run(new MainForm());
        }
	}
}
