/*
 * Device-specific main form that plugs GPS, camera, barcode scanning and Pocket Outlook
 * appointments into the MAppForm base. The first activation builds the MAppCommon object, sets the
 * device type and screen factor, takes the data path from an optional ini file and then hands
 * control to MAppRun. GetGPSData lazily creates a GPSWM6, opens it on each call and copies a valid
 * fix into GPSResult. Barcode reads arrive through Reader events and land in the current form's
 * barcode box. SyncPOutlook matches appointments through a category built from the licence and
 * order ids.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Symbol;
using Symbol.Barcode;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace ZENMEZO.Mobile.MSMMotorola
{
	public class MainForm : MAppForm
	{
        private CameraCaptureDialog Camera;
        private GPSWM6 GPS;
        private Reader Barcode;
        private ReaderData BarcodeData;
		/// <summary>
		/// Activated fires on every activation; this flag limits the setup below to the first one.
		/// </summary>
		private bool ProgramStart = true;
        private System.ComponentModel.IContainer components;

		public MainForm()
		{
			InitializeComponent();
		}

        private void MainForm_Activated(object sender, EventArgs e)
        {
            String StartFile = "mobil.ini";

            if (ProgramStart)
            {
                ProgramStart = false;

                MAppObject = new MAppCommon();
                MAppObject.MainForm = this;
                MAppObject.MainAssembly = Assembly.GetExecutingAssembly();

                MAppObject.DeviceTyp = MAppConst.DeviceTyp.MWM6;
                // Scales relative to a 240-pixel-wide screen, e.g. a width of 480 gives 2.0; at
                // 240 or less ScreenFaktor keeps its prior value.
                if (Screen.PrimaryScreen.WorkingArea.Width > 240)
                {
                    ScreenFaktor = Screen.PrimaryScreen.WorkingArea.Width / 240.0;
                } 
                
                // Default data path is the Personal folder with a trailing backslash, so file
                // names can be appended directly.
                MAppObject.DBDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
                if (File.Exists(MAppObject.DBDataPath + StartFile))
                {
                    String Key = "DBDataPath=";
                    StreamReader INIFile = new StreamReader(MAppObject.DBDataPath + StartFile);
                    String Zeile;

                    // Only lines that begin exactly with the key count, and the loop reads to the
                    // end, so the last matching line wins. The rest of the line is taken verbatim,
                    // e.g. "DBDataPath=\Data\" gives "\Data\".
                    while ((Zeile = INIFile.ReadLine()) != null)
                    {
                        if (Zeile.IndexOf(Key) == 0)
                        {
                            MAppObject.DBDataPath = Zeile.Substring(Key.Length);
                        }
                    }
                    INIFile.Close();
                }

                FotoResult = new FotoData();
                MAppObject.MAppRun();
            }
        }

        public override void GetGPSData()
        {
            // Initialization of data
            if (GPSResult == null)
            {
                GPSResult = new GPSData();
                ClearGPSData();
            }

            if (GPS == null)
            {
                GPS = new GPSWM6();
                GPS.Init();
            }

            // Start is evaluated first, so the device is opened even when GPSResult is disabled.
            // GPS.Valid reflects only the latest LocationChanged event; until one arrives it is
            // false and the result is cleared.
            if (GPS.Start() && GPSResult.Enabled && GPS.Valid)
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
            if (GPS != null)
            {
                GPS.Stop();
            }
        }

        public override void CreateFoto(int Mode)
        {
            // The form is hidden during capture unless the device reports the MultiThread
            // property; it is shown again at the end even after an exception, since the catch
            // absorbs it.
            Visible = ((MAppObject.DeviceProperties & MAppConst.DeviceProperties.MultiThread) != 0);
            
            Cursor.Current = Cursors.Default;
            Cursor.Hide();
            try
            {
                if (FotoResult == null)
                    FotoResult = new FotoData();

                // Each call disposes the previous dialog before creating a new one, so only one
                // dialog is held.
                if (Camera != null)
                    Camera.Dispose();
                Camera = new CameraCaptureDialog();

                Camera.Mode = CameraCaptureMode.Still;
                Camera.StillQuality = CameraCaptureStillQuality.Normal;
                // Mode picks the resolution: 1281 maps to 1280x1024, 1280 to 1280x960, and any
                // unlisted value, e.g. 640, falls back to 640x480.
                switch (Mode)
                {
                    case 320: Camera.Resolution = new Size(320, 240);
                        break;
                    case 1280: Camera.Resolution = new Size(1280, 960);
                        break;
                    case 1281: Camera.Resolution = new Size(1280, 1024);
                        break;
                    case 1600: Camera.Resolution = new Size(1600, 1200);
                        break;
                    case 2048: Camera.Resolution = new Size(2048, 1536);
                        break;
                    default: Camera.Resolution = new Size(640, 480);
                        break;
                } // end switch

                // Cleared before the dialog, so if ShowDialog throws, the photo stays invalid and
                // FotoFile is not updated.
                FotoResult.Valid = false;
                FotoResult.Valid = (Camera.ShowDialog() == DialogResult.OK);
                if (FotoResult.Valid)
                    FotoResult.FotoFile = Camera.FileName;
            } // end try
            catch (Exception e)
            {
                ZENMEZO.Common.MessageDlg.ShowErrorMsg(e.Message);
            }
            Visible = true;
        }

        public override void SwitchBarcodeOn()
        {
            // The reader and its handlers are created once, so repeated calls do not attach
            // duplicate event handlers.
            if (Barcode == null)
            {
                Barcode = new Reader();
                BarcodeData = new ReaderData(ReaderDataTypes.Text, ReaderDataLengths.MaximumLabel);

                Barcode.ReadNotify += new System.EventHandler(this.Barcode_ReadNotify);
                Barcode.StatusNotify += new System.EventHandler(this.Barcode_StatusNotify);
            } // end if

            Barcode.Actions.Enable();

            // Enables the interleaved 2 of 5 decoder for labels of 7 to 16 characters.
            Barcode.Decoders.I2OF5.Enabled = true;
            Barcode.Decoders.I2OF5.MinimumLength = 7;
            Barcode.Decoders.I2OF5.MaximumLength = 16;

            // Queues an asynchronous read into the shared BarcodeData buffer; the result arrives
            // through Barcode_ReadNotify.
            Barcode.Actions.Read(BarcodeData);
        }

        public override void SwitchBarcodeOff()
        {
            if (Barcode != null)
            {
                Barcode.Actions.Disable();
            } // end if
        }

        /// <summary>
        /// Ensures the reader is enabled with a pending read before the soft trigger starts the
        /// scan.
        /// </summary>
        public override void ScanBarcode()
        {
            SwitchBarcodeOn();
            Barcode.Actions.ToggleSoftTrigger();
        }

        private void Barcode_StatusNotify(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// A cancelled read is ignored. A successful read writes the text to the current form and
        /// queues the next read with the same buffer. Any other result shows its code as eight hex
        /// digits, e.g. 5 gives "Fehler: 00000005", and no new read is queued.
        /// </summary>
        private void Barcode_ReadNotify(object sender, System.EventArgs e)
        {
            ReaderData XReaderData = Barcode.GetNextReaderData();

            if (XReaderData.Result == Results.E_SCN_READCANCELLED)
            {
            }
            else
            {
                if (XReaderData.Result == Results.SUCCESS)
                {
                    MAppObject.CurrentForm.BarcodeTextBox.Text = XReaderData.Text;
                    Barcode.Actions.Read(BarcodeData);
                }
                else
                {
                    MAppObject.CurrentForm.BarcodeTextBox.Text = "Fehler: " + ((int)XReaderData.Result).ToString("X8");
                }
            } // end if
        }

        /// <summary>
        /// The category is the match key, e.g. LizenzId 7 and AuftragId 42 give "MSM7/42". Flag 2
        /// deletes a matching appointment. Any other flag updates it, and creates it first if none
        /// is found.
        /// </summary>
        public override void SyncPOutlook(int AuftragId, String Subject, DateTime Beginn, int Dauer, int Reminder, String Location, String Body, int Flag)
        {
            String Categorie = String.Format("MSM{0}/{1}", MAppObject.LizenzId, AuftragId);
            Appointment XAppointment = null;
            POutlook XPOutlook = new POutlook();

            XAppointment = XPOutlook.GetAppointment(Categorie);
            // GetAppointment returns null unless exactly one appointment has the category, so with
            // no match a new one is created here.
            if (XAppointment == null && Flag != 2)
            {
                XAppointment = XPOutlook.CreateAppointment(Categorie);
            }
            if (XAppointment != null)
            {
                if (Flag == 2)
                {
                    XPOutlook.DeleteAppointment(XAppointment);
                } else
                {
                    XPOutlook.ChangeAppointment(XAppointment, Subject, Body, Location, Beginn, Dauer);
                    // The reminder is set after ChangeAppointment has already saved, so a second
                    // Update is needed to store it.
                    XAppointment.ReminderMinutesBeforeStart = Reminder;
                    XAppointment.Update();
                }
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not from the finalizer
			// path.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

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
            this.Text = "MSMWM6";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            // The control box closes through MAppExit(true); after 308 the database is already closed.
            this.Closing += delegate { if (MAppObject != null && MAppObject.DB1.Connected) MAppObject.MAppExit(true); };
            this.ResumeLayout(false);

        }
        #endregion

    }
}
