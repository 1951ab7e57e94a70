// Stand-in for the Woehler A600 flue gas analyzer, a serial device. There is no analyzer here: a
// measurement is the text of the file named by the environment variable MSM_A600_FILE (as the analyzer
// sends it, e.g. "CO2=9.8;O2=5.1;T=165"; line ends at its end dropped). No file: no measurement (null).
namespace Woehler
{
    using System;
    using System.IO;

    public class A600Analyzer
    {
        public string ReadMeasurement()
        {
            string file = Environment.GetEnvironmentVariable("MSM_A600_FILE");
            return !string.IsNullOrEmpty(file) && File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : null;
        }
    }
}
