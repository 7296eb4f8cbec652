using System;
using System.Threading;
using UsMon.Properties;

namespace UsMon
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            TimeClient timeClient = new TimeClient(Settings.Default.UdpPort);
            if (!timeClient.ClientSocket.Connected)
            {
                return;
            }
            TimeServer timeServer = new TimeServer(args[0]);
            Thread watekSerwera = new Thread(timeServer.UsTimeRequest);
            watekSerwera.IsBackground = true;
            watekSerwera.Start();
            while (true)
            {
                if (timeServer.CzasPoprawny)
                {
                    DateTime czasWyslany = timeServer.UsReferenceTime;
                    timeClient.ClientSocket.Send(timeClient.ConstructEpochTimeFrame(czasWyslany));
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} -> {1}", czasWyslany, timeClient.ZdalnySerwer);
                    Thread.Sleep(1000);
                }
                else
                {
                    // The time reads invalid for a few polls after each step of a second, so a
                    // fixed one-second beat could keep falling into that gap.
                    Thread.Sleep(10);
                }
            }
        }
    }
}
