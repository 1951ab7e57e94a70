/*
 * Wraps a Gps object, listens for its device-state and location events, and keeps the latest fix
 * in public fields that callers poll. Init must run before Start, because Start uses the Gps
 * object that Init creates. Each location event walks a chain of validity checks: time, satellite
 * counts, latitude and then longitude. Once one check fails, Valid stays false for the rest of the
 * event, and the later fields keep their older values. Text is rebuilt only when the whole chain
 * passes. Speed is set on every event, whatever Valid is.
 */
using System;
using ZENMEZO.Mobile.Location;

namespace ZENMEZO.Mobile.MSMWM6
{
    public class GPSWM6
	{
		public string Text = "";
        public string GPSDevice = "";
		public bool Valid;
        public DateTime Time;
        public int SatelliteCount;
        public double Latitude;
        public double Longitude;
        public double Speed;
        
        private GpsDeviceState device;
        private GpsPosition position;
        private Gps gps;

        public void Init()
        {
            gps = new Gps();
            gps.DeviceStateChanged += new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
            gps.LocationChanged += new LocationChangedEventHandler(gps_LocationChanged);
        }
		
		/// <summary>
		/// Opens the device only when it is not already open, so it can be called on every poll. It
		/// returns whether the device is open now.
		/// </summary>
		public bool Start()
		{
			if ( !gps.Opened )
			{
				gps.Open();
			}
            return gps.Opened;
		}

		public void Stop()
		{
			// Release the device
            if (gps != null)
			  gps.Close();
		}

        private void gps_DeviceStateChanged(object sender, DeviceStateChangedEventArgs args)
        {
			// The friendly name is copied only when the event carries a state, so a null state
			// keeps the previous name.
			device = args.DeviceState;
			
			if ( device != null )
			{
                GPSDevice = device.FriendlyName;
			}
        }

        protected void gps_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            position = args.Position;
            
            try
            {
                if (position != null)
                {
                    Valid = position.TimeValid;
                    if (Valid)
                        Time = position.Time;
                    // All three satellite flags must be valid before SatelliteCount is read.
                    Valid = Valid && position.SatellitesInSolutionValid && position.SatellitesInViewValid && position.SatelliteCountValid;
                    if (Valid)
                    {
                        SatelliteCount = position.SatelliteCount;
                        // A fix needs more than 3 satellites, so 3 satellites gives false and 4
                        // gives true.
                        Valid = (SatelliteCount > 3);
                    }
                    Valid = Valid && position.LatitudeValid;
                    if (Valid)
                        Latitude = position.Latitude;
                    Valid = Valid && position.LongitudeValid;
                    if (Valid)
                        Longitude = position.Longitude;
                    if (position.SpeedValid)
                    {
                        Speed = position.Speed;
                    }
                    else
                    {
                        Speed = 0;
                    }

                    if (Valid)
                    {
                        // Example: 4 satellites at 48,1 and -11,5 give a text such as "01.02.2009
                        // 10:00:00#4#48,1;-11,5", which the replacements below turn into
                        // "...#4#48.1,-11.5".
                        Text = Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + "#" + SatelliteCount + "#" + Latitude + ";" + Longitude;
                        // Decimal commas become dots first, and then the separator becomes a
                        // comma. For example "48,1;-11,5" becomes "48.1,-11.5". Doing it in the
                        // other order would turn the separator into a dot.
                        Text = Text.Replace(",", ".");
                        Text = Text.Replace(";", ",");
                    }
                }
            }
            catch
            {
                // An exception while reading the position marks the fix invalid, but fields set
                // earlier in this event keep their new values.
                Valid = false;
            }
        }
	}
}
