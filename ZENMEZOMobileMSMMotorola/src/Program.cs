using System;
using System.Windows.Forms;

namespace ZENMEZO.Mobile.MSMMotorola
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // The shared core is started on the form's first activation, not here.
            Application.Run(new MainForm());
        }
    }
}
