/*
 * Windows Mobile 6 main form that supplies device services to the shared MAppForm base: GPS
 * polling, photo capture and Pocket Outlook appointments. On its first activation it builds the
 * MAppCommon object, sets the database path and hands control to MAppRun. GetGPSData creates a
 * GPSWM6 on first use and copies its fields into GPSResult on each call. If the GPS is off,
 * disabled or has no valid fix, it clears GPSResult instead. Closing the form calls MAppExit, but
 * only while the database is still connected.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ZENMEZO.Common;
using System.Reflection;
using System.Drawing;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsMobile.PocketOutlook;
using ZENMEZO.Mobile.Location;

namespace ZENMEZO.Mobile.MSMWM6
{
	/// <summary>
	/// Main form of the application.
	/// </summary>
	public class MainForm : MAppForm
	{
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Activated fires each time the form regains focus, so this flag makes the setup below run
        /// once.
        /// </summary>
        private bool ProgramStart = true;

        private CameraCaptureDialog Camera;

        private GPSWM6 GPS; 

        public MainForm () : base ()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            String INIFileName = "mobil.ini";

            if (ProgramStart)
            {
                ProgramStart = false;
                MAppObject = new MAppCommon();
                MAppObject.MainForm = this;
                MAppObject.MainAssembly = Assembly.GetExecutingAssembly();
                MAppObject.DeviceTyp = MAppConst.DeviceTyp.WM6;
                // The default path is the Personal folder with a trailing backslash, and the INI
                // file is searched for there.
                MAppObject.DBDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
                if ( File.Exists ( MAppObject.DBDataPath + INIFileName ) )
                {
                    string Key = "DBDataPath=";
                    StreamReader INIFile = new StreamReader(MAppObject.DBDataPath + INIFileName);
                    String Zeile;
                    while ((Zeile = INIFile.ReadLine()) != null)
                    {
                        // Only lines that start with the key count, and a later match overwrites
                        // an earlier one. The value is taken verbatim, with no trailing backslash
                        // added, unlike the default.
                        if (Zeile.IndexOf(Key) == 0)
                        {
                            MAppObject.DBDataPath = Zeile.Substring(Key.Length);
                        }
                    }
                    INIFile.Close();
                }
                FotoResult = new MAppForm.FotoData();
                MAppObject.MAppRun();
            }
        }

        public override void GetGPSData()
        {
            // GPSResult is created and cleared on the first call, before any fix is known.
            if (GPSResult == null)
            {
                GPSResult = new MAppForm.GPSData();
                ClearGPSData ();
            }

            if (GPS == null)
            {
                GPS = new GPSWM6();
                GPS.Init();
            }

            // Start runs first, so the device is opened even when GPSResult.Enabled is false.
            // GPS.Valid comes from the last location event, so it stays false until an event has
            // arrived.
            if ( GPS.Start() && GPSResult.Enabled && GPS.Valid)
            {
                GPSResult.Valid = true;
                GPSResult.Text = GPS.Text;
                GPSResult.Device = GPS.GPSDevice;
                GPSResult.Time = GPS.Time;
                GPSResult.SatelliteCount = GPS.SatelliteCount;
                GPSResult.Latitude = GPS.Latitude;
                GPSResult.Longitude = GPS.Longitude;
                GPSResult.Speed = GPS.Speed;
            }
            else
            {
                ClearGPSData();
            }
        }

        public override void StopGPS()
        {
            if ( GPS != null )
                GPS.Stop();
        }

        public override void CreateFoto(Int32 Mode)
        {
            // Wegen Fehler im BroswerControl
            Visible = (MAppObject.DeviceProperties & MAppConst.DeviceProperties.MultiThread) != 0;

            // The cursor is hidden while the camera dialog is shown.
            Cursor.Current = Cursors.Default;
            Cursor.Hide();
            
            try
            {
                if (FotoResult == null)
                    FotoResult = new MAppForm.FotoData();

                // Any dialog left from an earlier capture is disposed before a new one is made.
                if (Camera != null)
                    Camera.Dispose();
                Camera = new CameraCaptureDialog();

                Camera.Mode = CameraCaptureMode.Still;
                Camera.StillQuality = CameraCaptureStillQuality.High;
                // Mode picks the resolution: for example 1281 gives 1280x1024, while 640 or any
                // other unlisted value falls to 640x480.
                switch (Mode)
                {
                    case 320: 
                        Camera.Resolution = new Size(320, 240);
                        break;
                    case 1280:
                        Camera.Resolution = new Size(1280, 960);
                        break;
                    case 1281:
                        Camera.Resolution = new Size(1280, 1024);
                        break;
                    case 1600:
                        Camera.Resolution = new Size(1600, 1200);
                        break;
                    case 2048:
                        Camera.Resolution = new Size(2048, 1536);
                        break;
                    default:
                        Camera.Resolution = new Size(640, 480);
                        break;
                }
                // Valid is cleared before the dialog opens, so an exception from ShowDialog leaves
                // it false.
                FotoResult.Valid = false;
                FotoResult.Valid = Camera.ShowDialog() == DialogResult.OK;
                if (FotoResult.Valid)
                    FotoResult.FotoFile = Camera.FileName;
            }
            catch (Exception exception)
            {
                MessageDlg.ShowErrorMsg(exception.Message);
            }
            // This runs after the catch as well, so the form is shown again even when capture
            // fails.
            Visible = true;
        }

        public override void SyncPOutlook(Int32 AuftragId, String Subject, DateTime Beginn, Int32 Dauer, Int32 Reminder, String Location, String Body, Int32 Flag)
        {
            // The category is the key that links an order to its appointment. For example,
            // LizenzId 7 and AuftragId 42 give "MSM7/42".
            String Categorie = String.Format("MSM{0}/{1}", MAppObject.LizenzId, AuftragId);
            Appointment AAppointment = null;
            POutlook POL = new POutlook();
            AAppointment = POL.GetAppointment(Categorie);
            // Flag 2 means delete, so no appointment is created for it. When no matching
            // appointment exists, the delete does nothing.
            if (AAppointment == null && Flag !=2 )
                AAppointment = POL.CreateAppointment(Categorie);
            if (AAppointment != null)
            {
                if (Flag == 2)
                {
                    POL.DeleteAppointment(AAppointment);
                    return;
                }
                POL.ChangeAppointment(AAppointment, Subject, Body, Location, Beginn, Dauer);
                // The reminder is set after ChangeAppointment has already saved, so a second
                // Update is needed to store it.
                AAppointment.ReminderMinutesBeforeStart = Reminder;
                AAppointment.Update();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) ) components.Dispose();
            base.Dispose( disposing );
        }
		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 320);
            this.Name = "MainForm";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            // The control box closes through MAppExit(true); after 308 the database is already closed.
            this.Closing += delegate { if (MAppObject != null && MAppObject.DB1.Connected) MAppObject.MAppExit(true); };

            this.ResumeLayout(false);

		}
		#endregion
	}
}
