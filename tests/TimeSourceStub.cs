using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Ports, Settings.Default and the time source are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsMon.Tests
{
    /// <summary>
    /// Starts stubs/timesource.py on a new link with the given clock. The stand-in ends by itself
    /// once the program that opened the line closes it.
    /// </summary>
    class TimeSourceStub
    {
        private Process proces;

        public TimeSourceStub(DateTime zegar)
        {
            string katalog = AppDomain.CurrentDomain.BaseDirectory;
            string skrypt;
            while (!File.Exists(skrypt = Path.Combine(katalog, "stubs", "timesource.py")))
            {
                katalog = Path.GetDirectoryName(katalog.TrimEnd('/'));
            }
            Link = Path.Combine(Path.GetTempPath(), "usmon-" + Guid.NewGuid().ToString("N"));
            proces = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" \"{2:yyyy-MM-dd HH:mm:ss}\"",
                skrypt, Link, zegar)) { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists(Link); i++)
            {
                Thread.Sleep(100);
            }
        }

        public string Link { get; private set; }

        /// <summary>
        /// USR1 toggles the stand-in silent, USR2 splits its next reply, TERM ends it.
        /// </summary>
        public void Sygnal(string nazwa)
        {
            Process.Start(new ProcessStartInfo("kill", "-" + nazwa + " " + proces.Id) { UseShellExecute = false }).WaitForExit();
        }
    }
}
