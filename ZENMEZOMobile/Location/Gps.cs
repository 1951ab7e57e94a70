/*
 * Turns a polled GpsReceiver into an event source. A System.Threading.Timer calls Poll on a pool
 * thread, and Open, Close and Poll all lock on the receiver, so the timer and stateSent change
 * under one lock. Events are raised on that pool thread while the lock is held, so a handler
 * should not wait on a thread that may be calling Open or Close.
 */
using System;
using System.Threading;
using GpsIntermediateDriver;

namespace ZENMEZO.Mobile.Location
{
    /// <summary>
    /// Handler types for the two Gps events; both are called on the timer's pool thread.
    /// </summary>
    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);
    public delegate void LocationChangedEventHandler(object sender, LocationChangedEventArgs args);

    /// <summary>
    /// The GPS device. Open starts polling the receiver once a second on a worker thread: the first
    /// poll raises DeviceStateChanged with the receiver's name, and every fix raises LocationChanged.
    /// Close stops polling. A receiver that reports nothing raises no events.
    /// </summary>
    public class Gps
    {
        /// <summary>
        /// Also the lock object for every access to timer and stateSent.
        /// </summary>
        private readonly GpsReceiver receiver = new GpsReceiver();
        private Timer timer;
        /// <summary>
        /// True once the name was reported; Open resets it, so a reopened device reports again.
        /// </summary>
        private bool stateSent;

        public event DeviceStateChangedEventHandler DeviceStateChanged;
        public event LocationChangedEventHandler LocationChanged;

        public bool Opened
        {
            // Follows Open and Close only, not whether the receiver has sent anything.
            get { return timer != null; }
        }

        public void Open()
        {
            lock (receiver)
            {
                // Open while already open is ignored, so only one timer runs.
                if (timer == null)
                {
                    stateSent = false;
                    // A due time of 0 runs the first Poll at once, then every 1000 ms.
                    timer = new Timer(Poll, null, 0, 1000);
                }
            }
        }

        public void Close()
        {
            lock (receiver)
            {
                if (timer != null)
                {
                    // A callback already started can still arrive after Dispose; Poll's null check
                    // makes it return.
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void Poll(object state)
        {
            lock (receiver)
            {
                if (timer == null)
                {
                    return;
                }
                if (!stateSent)
                {
                    string name = receiver.Name;
                    // A null name leaves stateSent false, so the next tick asks again; the event
                    // goes out once per Open.
                    stateSent = name != null;
                    if (stateSent && DeviceStateChanged != null)
                    {
                        DeviceStateChanged(this, new DeviceStateChangedEventArgs(new GpsDeviceState(name)));
                    }
                }
                // The fix is polled on every tick, even before a name has come.
                GpsFix fix = receiver.NextFix();
                // A null fix skips the event for this tick.
                if (fix != null && LocationChanged != null)
                {
                    LocationChanged(this, new LocationChangedEventArgs(new GpsPosition(fix)));
                }
            }
        }
    }

    public class GpsDeviceState
    {
        public readonly string FriendlyName;

        public GpsDeviceState(string friendlyName)
        {
            FriendlyName = friendlyName;
        }
    }

    /// <summary>
    /// One fix. Time is UTC, Speed is in knots, SatelliteCount is the number of satellites in the
    /// solution; each value comes with a flag telling whether the fix holds it.
    /// </summary>
    public class GpsPosition
    {
        private readonly GpsFix fix;

        public GpsPosition(GpsFix fix)
        {
            // Each property reads this fix when asked.
            this.fix = fix;
        }

        /// <summary>
        /// Each value reads as 0, or DateTime.MinValue for Time, when its flag is false, so check
        /// the flag first.
        /// </summary>
        public bool TimeValid { get { return fix.Time.HasValue; } }
        public DateTime Time { get { return fix.Time.GetValueOrDefault(); } }
        public bool LatitudeValid { get { return fix.Latitude.HasValue; } }
        public double Latitude { get { return fix.Latitude.GetValueOrDefault(); } }
        public bool LongitudeValid { get { return fix.Longitude.HasValue; } }
        public double Longitude { get { return fix.Longitude.GetValueOrDefault(); } }
        public bool SatellitesInViewValid { get { return fix.SatellitesInView.HasValue; } }
        public bool SatellitesInSolutionValid { get { return fix.SatellitesInSolution.HasValue; } }
        /// <summary>
        /// Reads the same source as SatellitesInSolutionValid; SatellitesInView has a flag here but
        /// no count.
        /// </summary>
        public bool SatelliteCountValid { get { return fix.SatellitesInSolution.HasValue; } }
        public int SatelliteCount { get { return fix.SatellitesInSolution.GetValueOrDefault(); } }
        public bool SpeedValid { get { return fix.Speed.HasValue; } }
        public double Speed { get { return fix.Speed.GetValueOrDefault(); } }
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public readonly GpsDeviceState DeviceState;

        public DeviceStateChangedEventArgs(GpsDeviceState deviceState)
        {
            DeviceState = deviceState;
        }
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public readonly GpsPosition Position;

        public LocationChangedEventArgs(GpsPosition position)
        {
            Position = position;
        }
    }
}
