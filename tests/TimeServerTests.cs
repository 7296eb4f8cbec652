using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UsMon.Tests
{
    public class TimeServerTests
    {
        [Fact]
        public void UsTimeRequestKeepsTheCheckedTimeAndDropsItWhileTheSourceIsSilent()
        {
            DateTime zegar = new DateTime(2024, 2, 29, 23, 59, 57);
            TimeSourceStub zrodlo = new TimeSourceStub(zegar);
            Stopwatch odStartu = Stopwatch.StartNew();
            TimeServer timeServer = new TimeServer(zrodlo.Link);
            Task odpytywanie = Task.Run(() => timeServer.UsTimeRequest());

            Assert.True(Czekaj(() => timeServer.CzasPoprawny, 5000));
            Assert.True(Czekaj(() => odStartu.ElapsedMilliseconds > 4000 && timeServer.CzasPoprawny, 5000));
            DateTime odczytany = timeServer.UsReferenceTime;
            Assert.Equal(new DateTime(2024, 3, 1), odczytany.Date);
            Assert.InRange((odczytany - zegar.AddMilliseconds(odStartu.ElapsedMilliseconds)).TotalMilliseconds, -1000, 1000);
            Assert.Equal(new byte[] { 0x3A, 0x39, 0x46, 0x0D, 0x00 }, timeServer.UsTimeStamp.Take(5));
            Assert.InRange(timeServer.MsOdOstatniejSynchronizacji, (short)0, (short)999);

            // CzasPoprawny also dips for a few polls after each second, so the silence is given
            // several read timeouts before it is read.
            zrodlo.Sygnal("USR1");
            Thread.Sleep(500);
            Assert.False(timeServer.CzasPoprawny);
            Assert.Equal(new byte[] { 0x00 }.Concat(Enumerable.Repeat((byte)0xFF, 12)), timeServer.UsTimeStamp);
            zrodlo.Sygnal("USR1");
            Assert.True(Czekaj(() => timeServer.CzasPoprawny, 5000));

            // The tail of a late reply is still on the line when the next request goes out.
            zrodlo.Sygnal("USR2");
            Thread.Sleep(500);
            Assert.True(Czekaj(() => timeServer.CzasPoprawny, 5000));

            // A line that is gone makes the time invalid and does not end the polling.
            zrodlo.Sygnal("TERM");
            Thread.Sleep(500);
            Assert.False(timeServer.CzasPoprawny);
            Assert.False(odpytywanie.IsCompleted);
        }

        private static bool Czekaj(Func<bool> warunek, int ms)
        {
            Stopwatch stoper = Stopwatch.StartNew();
            while (!warunek())
            {
                if (stoper.ElapsedMilliseconds > ms)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
