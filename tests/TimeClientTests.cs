/*
 * Checks TimeClient against a loopback UDP socket posing as the device and against one reference
 * frame: that it binds from port 9054 upward and reaches the configured device, and that
 * ConstructEpochTimeFrame and Time6BytesToDT map the fixed time to that frame and back as UTC.
 */
using System;
using System.Net;
using System.Net.Sockets;
using UsMon.Properties;
using Xunit;

namespace UsMon.Tests
{
    public class TimeClientTests
    {
        // 2024-03-01 00:00:00 UTC is 762566400 s (0x2D73D700) after 2000-01-01; 258 ms is 0x0102.
        private static readonly DateTime czas = new DateTime(2024, 3, 1, 0, 0, 0, 258, DateTimeKind.Utc);
        /// <summary>
        /// The six bytes from offset 3 hold the seconds low byte first (00 D7 73 2D), then the
        /// milliseconds (02 01); the bytes around them are checked only as part of the whole frame.
        /// </summary>
        private static readonly byte[] ramka = { 0x55, 0x55, 0x5A, 0x00, 0xD7, 0x73, 0x2D, 0x02, 0x01, 0xAA, 0xAA };

        [Fact]
        public void ClientSocketIsBoundAboveLocalPortAndConnectedToTheDevice()
        {
            using (UdpClient urzadzenie = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)urzadzenie.Client.LocalEndPoint).Port;
                Settings.Default["IpAddress"] = "127.0.0.1";
                Settings.Default["UdpPort"] = port;
                TimeClient pierwszy = new TimeClient(port);
                // The second client must land on a higher port than the first, so binding skips
                // ports already taken.
                TimeClient drugi = new TimeClient(port);
                try
                {
                    IPEndPoint lokalny = (IPEndPoint)pierwszy.ClientSocket.LocalEndPoint;
                    Assert.Equal(IPAddress.Loopback, lokalny.Address);
                    // Bound from port 9054 upwards, far below the ports the system picks itself.
                    Assert.InRange(lokalny.Port, 9054, 9099);
                    Assert.InRange(((IPEndPoint)drugi.ClientSocket.LocalEndPoint).Port, lokalny.Port + 1, 9099);
                    Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), pierwszy.ZdalnySerwer);
                    pierwszy.ClientSocket.Send(ramka);
                    urzadzenie.Client.ReceiveTimeout = 3000;
                    IPEndPoint nadawca = null;
                    Assert.Equal(ramka, urzadzenie.Receive(ref nadawca));
                    // The datagram arrives from the bound endpoint, not from a port the system
                    // picked.
                    Assert.Equal(lokalny, nadawca);
                }
                finally
                {
                    pierwszy.ClientSocket.Close();
                    drugi.ClientSocket.Close();
                }
            }
        }

        [Fact]
        public void ConstructEpochTimeFrameWritesEpochSecondsAndMillisecondsLittleEndian()
        {
            TimeClient timeClient = new TimeClient(9050);
            // Closed at once, since only the frame conversion is tested here.
            timeClient.ClientSocket.Close();
            Assert.Equal(ramka, timeClient.ConstructEpochTimeFrame(czas));
        }

        [Fact]
        public void Time6BytesToDTReadsTheFrameTimeStampBackAsUtc()
        {
            TimeClient timeClient = new TimeClient(9050);
            timeClient.ClientSocket.Close();
            byte[] znacznik = new byte[6];
            Array.Copy(ramka, 3, znacznik, 0, 6);
            DateTime odczytany = timeClient.Time6BytesToDT(znacznik);
            Assert.Equal(czas, odczytany);
            Assert.Equal(DateTimeKind.Utc, odczytany.Kind);
        }
    }
}
