/*
 * Wraps a Windows Mobile Gps object: Init creates it and subscribes two events, Start opens the
 * device and Stop closes it. The event handlers write into public fields that callers poll. The
 * device name comes from device state changes. Each location change rebuilds the fix and sets
 * Valid; only a full fix rewrites Text with local time, satellite count and coordinates.
 */
using System;
using ZENMEZO.Mobile.Location;


namespace ZENMEZO.Mobile.MSMMotorola
{
    public class GPSWM6
    {
        private GpsDeviceState device;
        private GpsPosition position;
        private Gps gps;
        /// <summary>
        /// Holds the text of the last full fix; it is rewritten only when a new position passes
        /// every check below.
        /// </summary>
        public String Text = "";

        public bool Valid = false;
        public String GPSDevice = "";
        public DateTime Time;
        public int SatelliteCount;
        public double Latitude;
        public double Longitude;
        public double Speed;

        /// <summary>
        /// Must run before Start, because Start uses gps without a null check.
        /// </summary>
        public void Init()
        {
            gps = new Gps();

            gps.DeviceStateChanged += new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
            gps.LocationChanged += new LocationChangedEventHandler(gps_LocationChanged);
        }

        /// <summary>
        /// Opening is skipped when the device is already open, so calling Start on every poll costs
        /// little; the result is the open state after the attempt.
        /// </summary>
        public bool Start()
        {
            if (!gps.Opened)
            {
                gps.Open();
            }
            return gps.Opened;
        }

        public void Stop()
        {
            if (gps != null)
            {
                gps.Close();
            }
        }

        private void gps_DeviceStateChanged(object sender, DeviceStateChangedEventArgs args)
        {
            device = args.DeviceState;
            // The event can carry no state object, so the last known device name is kept in that
            // case.
            if (device != null)
            {
                this.GPSDevice = device.FriendlyName;
            }
        }

        /// <summary>
        /// Valid is narrowed step by step: time, the satellite flags, more than three satellites,
        /// latitude, then longitude. A failed step leaves the later fields at their previous
        /// values. For example, a position with 3 satellites sets Valid false and keeps the old
        /// Latitude, Longitude and Text. Speed is set regardless of Valid, and is 0.0 when not
        /// reported.
        /// </summary>
        protected void gps_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            position = args.Position;
            try
            {
                if (position != null)
                {
                    Valid = position.TimeValid;
                    if (Valid)
                    {
                        Time = position.Time;
                    }

                    Valid = Valid && position.SatellitesInSolutionValid && position.SatellitesInViewValid && position.SatelliteCountValid;
                    if (Valid)
                    {
                        SatelliteCount = position.SatelliteCount;
                        Valid = (SatelliteCount > 3);
                    }

                    Valid = Valid && position.LatitudeValid;
                    if (Valid)
                    {
                        Latitude = position.Latitude;
                    }

                    Valid = Valid && position.LongitudeValid;
                    if (Valid)
                    {
                        Longitude = position.Longitude;
                    }

                    if (position.SpeedValid)
                    {
                        Speed = position.Speed;
                    }
                    else
                    {
                        Speed = 0.0;
                    }

                    if (Valid)
                    {
                        // Commas become dots, then the ";" separator becomes a comma. For example,
                        // latitude 48,1 and longitude -11,5 end as "...#5#48.1,-11.5".
                        this.Text = Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + "#" + SatelliteCount.ToString() + "#" + Latitude.ToString() + ";" + Longitude.ToString();
                        // This replace must come first, otherwise the separator comma written by
                        // the next replace would also become a dot.
                        this.Text = this.Text.Replace(",", ".");
                        this.Text = this.Text.Replace(";", ",");
                    }
                }
            }
            catch
            {
                // Any exception while reading the position marks the fix invalid but keeps the
                // last stored values.
                Valid = false;
            }
        }
    }
}
