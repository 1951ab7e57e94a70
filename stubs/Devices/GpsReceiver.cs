// Stand-in for the GPS receiver behind the Windows Mobile GPS Intermediate Driver (gpsapi.dll).
// There is no receiver here: the fixes come from the text file named by the environment variable
// MSM_GPS_FILE, one fix per line, fields separated by ';':
//   time;latitude;longitude;satellites in view;satellites in solution;speed
//   2024-05-01 08:30:00;48.137;11.575;9;6;12.5
// time is UTC as yyyy-MM-dd HH:mm:ss (an empty time gives the current time), latitude and longitude
// are decimal degrees with a '.', speed is in knots. An empty (or unreadable) field is a value the fix
// does not hold.
// A line "name=<text>" gives the receiver's name; lines starting with '#' are skipped. After the last
// fix the receiver starts again at the first. No file, or no fixes in it: the receiver reports nothing.
namespace GpsIntermediateDriver
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public class GpsFix
    {
        public DateTime? Time;
        public double? Latitude;
        public double? Longitude;
        public int? SatellitesInView;
        public int? SatellitesInSolution;
        public double? Speed;
    }

    public class GpsReceiver
    {
        private int next;

        /// <summary>The receiver's name, or null when there is no MSM_GPS_FILE.</summary>
        public string Name
        {
            get
            {
                string[] lines = Lines();
                if (lines == null)
                    return null;
                string name = lines.FirstOrDefault(l => l.StartsWith("name="));
                return name != null ? name.Substring(5) : "GPS receiver (" + Path.GetFileName(Environment.GetEnvironmentVariable("MSM_GPS_FILE")) + ")";
            }
        }

        /// <summary>The next fix from the file, or null when there is none.</summary>
        public GpsFix NextFix()
        {
            string[] fixes = Lines()?.Where(l => l.Trim() != "" && !l.StartsWith("#") && !l.StartsWith("name=")).ToArray();
            if (fixes == null || fixes.Length == 0)
                return null;
            string[] f = (fixes[next++ % fixes.Length] + ";;;;;").Split(';');
            var inv = CultureInfo.InvariantCulture;
            Func<int, double?> num = i => double.TryParse(f[i], NumberStyles.Float, inv, out double v) ? v : (double?)null;
            DateTime t;
            return new GpsFix
            {
                Time = f[0].Trim() == "" ? DateTime.UtcNow
                    : DateTime.TryParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : (DateTime?)null,
                Latitude = num(1),
                Longitude = num(2),
                SatellitesInView = (int?)num(3),
                SatellitesInSolution = (int?)num(4),
                Speed = num(5)
            };
        }

        private static string[] Lines()
        {
            string file = Environment.GetEnvironmentVariable("MSM_GPS_FILE");
            return !string.IsNullOrEmpty(file) && File.Exists(file) ? File.ReadAllLines(file) : null;
        }
    }
}
