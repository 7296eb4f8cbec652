using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace UsMon.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UsMonSendsTheTimeSourceClockToTheDevice()
        {
            DateTime zegar = new DateTime(2024, 2, 29, 23, 59, 58);
            TimeSourceStub zrodlo = new TimeSourceStub(zegar);
            Stopwatch odStartu = Stopwatch.StartNew();
            // Bound before the program starts, so its first datagram already has a receiver.
            using (UdpClient urzadzenie = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9050)))
            {
                Process usMon = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"",
                    typeof(TimeClient).Assembly.Location, zrodlo.Link)) { UseShellExecute = false });
                try
                {
                    urzadzenie.Client.ReceiveTimeout = 10000;
                    // This client only decodes stamps; its socket is closed once both frames are
                    // checked.
                    TimeClient timeClient = new TimeClient(9050);
                    for (int i = 0; i < 2; i++)
                    {
                        IPEndPoint nadawca = null;
                        byte[] ramka = urzadzenie.Receive(ref nadawca);
                        // The expected time is the starting clock advanced by the stopwatch, so
                        // starting at 23:59:58 on 29 February carries the comparison into 1 March.
                        DateTime oczekiwany = zegar.AddMilliseconds(odStartu.ElapsedMilliseconds);
                        Assert.Equal(11, ramka.Length);
                        byte[] znacznik = new byte[6];
                        Array.Copy(ramka, 3, znacznik, 0, 6);
                        Assert.InRange((timeClient.Time6BytesToDT(znacznik) - oczekiwany).TotalMilliseconds, -1000, 1000);
                    }
                    timeClient.ClientSocket.Close();
                }
                finally
                {
                    usMon.Kill();
                }
            }
        }
    }
}
