/*
 * Polls a serial time source and keeps a millisecond-resolution reference time derived from its
 * replies. The constructor sets up and opens the port at 4800 baud 8N1. UsTimeRequest then loops
 * forever: it sends a 5-byte request, reads a 13-byte reply one byte at a time, and passes the
 * reply to UsFrameCheck and then CheckSynchronization. UsFrameCheck checks the header and XOR and
 * writes the decoded second into a five-slot ring. CheckSynchronization looks back through that
 * ring for a second boundary and updates the reference time and both stopwatches, which the public
 * properties read.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace UsMon
{
    public class TimeServer
    {
        private SerialPort sPort;
        /// <summary>
        /// Holds the latest reply. It starts as 0x00 followed by twelve 0xFF bytes, and the
        /// start-up loop in UsTimeRequest waits for byte 5 to stop being 0xFF.
        /// </summary>
        private byte[] usTimeFrame;
        /// <summary>
        /// Ring of the last five decoded seconds. UsFrameCheck writes slot bLicznikPomocniczy % 5,
        /// and CheckSynchronization reads the ring backwards from the slot just written.
        /// </summary>
        private DateTime[] dtTest;

        private uint bLicznikPomocniczy;
        private uint iTabWeryfikacjiDaty;
        private int pozycjaIndeksu;
        private DateTime czasAktualnejSekundy;
        private DateTime czasPoprzedniejSekundy;
        private DateTime usReferenceTime;
        /// <summary>
        /// Restarted whenever a reply shows the second advancing by exactly one, so it measures
        /// time since the last observed tick.
        /// </summary>
        private Stopwatch stoper;
        /// <summary>
        /// Restarted when a reference is taken straight from a reply. It drives the 10 s grace
        /// window and MsOdOstatniejSynchronizacji.
        /// </summary>
        private Stopwatch czasOdOstatniejPoprawnejSync;
        private bool serwerAktywny;
        private bool ramkaPoprawna;
        private bool sekwencjaRamekPoprawna;

        public TimeServer(string COM)
        {
            usTimeFrame = new byte[13] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
                                         0xFF, 0xFF, 0xFF, 0xFF} ;
            sPort = new SerialPort(COM);
            sPort.BaudRate = 4800;
            sPort.Parity = Parity.None;
            sPort.DataBits = 8;
            sPort.StopBits = StopBits.One;
            sPort.ReadBufferSize = 16;
            sPort.WriteTimeout = 120;
            sPort.ReadTimeout = 120;
            try
            {
                // If the runtime throws NotImplementedException for this setting, the port is
                // opened without it.
                sPort.ReceivedBytesThreshold = 13;
            }
            catch (NotImplementedException) { }
            sPort.WriteBufferSize = 8;
            sPort.DataReceived += new SerialDataReceivedEventHandler(sPortDataReceived);

            stoper = new Stopwatch();
            czasOdOstatniejPoprawnejSync = new Stopwatch();

            // The port is opened here, so a missing or busy port makes the constructor throw.
            sPort.Open();
            dtTest = new DateTime[5];
        }

        public short MsOdOstatniejSynchronizacji
        {
            get
            {
                // Clamped so the cast cannot wrap; for example, 40000 ms elapsed reads as 32767.
                return (short)Math.Min(czasOdOstatniejPoprawnejSync.ElapsedMilliseconds, short.MaxValue);
            }
        }

        public DateTime UsReferenceTime
        {
            get
            {
                // Example: a reference of 12:00:05 with 300 ms on stoper returns 12:00:05.300.
                return usReferenceTime.AddMilliseconds(stoper.ElapsedMilliseconds);
            }
        }

        public bool CzasPoprawny
        {
            get
            {
                return serwerAktywny;
            }
        }

        public byte[] UsTimeStamp
        {
            get
            {
                // Returns the live array, which reads overwrite in place; after a read timeout the
                // field points to a new array instead.
                return usTimeFrame;
            }
        }

        /// <summary>
        /// Never returns, so the calling thread is occupied for as long as the object is in use.
        /// </summary>
        public void UsTimeRequest()
        {
            byte[] PytanieEmisjaCzasu = new byte[5] { 0x3A, 0x39, 0x46, 0x3B, 0x7E };
            // Start-up loop: it repeats the request once a second until some reply has reached
            // byte 5.
            while (usTimeFrame[5] == 0xFF)
            {
                try
                {
                    sPort.DiscardInBuffer();
                    sPort.Write(PytanieEmisjaCzasu, 0, 5);
                    for (int i = 0; i < 13; i++)
                    {
                        try
                        {
                            sPort.Read(usTimeFrame, i, 1);
                        }
                        catch
                        {
                            // A 120 ms read timeout ends this attempt and leaves a partial frame;
                            // the outer loop retries after the sleep.
                            break;
                        }
                    }
                }
                catch { }
                Thread.Sleep(1000);
            }
            while (true)
            {
                if (sPort.IsOpen)
                {
                    bool breakingOut = false;
                    try
                    {
                        // Bytes of a reply that came after a read timeout are dropped, so the
                        // next reply starts at byte 0 of the frame.
                        sPort.DiscardInBuffer();
                        sPort.Write(PytanieEmisjaCzasu, 0, 5);
                    }
                    catch
                    {
                        // A write timeout or a line that is gone marks the time invalid; as in the
                        // start-up loop, the request is repeated a second later.
                        serwerAktywny = false;
                        Thread.Sleep(1000);
                        continue;
                    }
                    for (int i = 0; i < 13; i++)
                    {
                        try
                        {
                            sPort.Read(usTimeFrame, i, 1);
                        }
                        catch
                        {
                            // Restores the initial pattern so the rejected frame cannot be
                            // checked, and marks the time invalid.
                            usTimeFrame = new byte[13] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, };
                            serwerAktywny = false;
                            breakingOut = true;
                            break;
                        }
                    }
                    if (!breakingOut)
                    {
                        // A frame that fails UsFrameCheck leaves serwerAktywny at its previous
                        // value.
                        if (ramkaPoprawna = UsFrameCheck(usTimeFrame))
                        {
                            if (sekwencjaRamekPoprawna = CheckSynchronization(dtTest))
                            {
                                serwerAktywny = true;
                            }
                            else
                            {
                                serwerAktywny = false;
                            }
                        }
                    }
                }
            }
        }

        private void sPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        private bool UsFrameCheck(byte[] usTimeResponse)
        {
            byte xor;
            string czasPoBCD;
            if (usTimeResponse == null)
            {
                return false;
            }
            // Only replies starting with these five bytes are decoded.
            if ((usTimeResponse[0] == 0x3A) && (usTimeResponse[1] == 0x39) && (usTimeResponse[2] == 0x46)
                && (usTimeResponse[3] == 0x0D) && (usTimeResponse[4] == 0x00))
            {
                xor = 0x00;
                // XOR over all 13 bytes, the check byte included, must come to zero.
                foreach (var b in usTimeResponse)
                {
                    xor = (byte)(xor ^ b);
                }
                if (xor == 0x00)
                {
                    // The bytes are BCD, so hex formatting gives the decimal digits: 0x59 becomes
                    // "59". A nibble above 9 produces a letter, and the parse then fails.
                    czasPoBCD = String.Format("20{0:x2}/{1:x2}/{2:x2} {3:x2}:{4:x2}:{5:x2}", usTimeResponse[10], usTimeResponse[9], usTimeResponse[8],
                        usTimeResponse[7], usTimeResponse[6], usTimeResponse[5]);
                    try
                    {
                        // The slot is chosen before parsing, but the counter advances only on
                        // success, so a failed parse's slot is reused by the next frame.
                        iTabWeryfikacjiDaty = bLicznikPomocniczy % 5;
                        dtTest[iTabWeryfikacjiDaty] = DateTime.Parse(czasPoBCD);
                        bLicznikPomocniczy++;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }

        private bool CheckSynchronization(DateTime[] tablicaZapisanychCzasow)
        {
            bool czasowePrzeskoczenieWykryte = false;
            // Reading forward from the current slot's first position gives the four older slots,
            // newest first. For slot 0 the position is 3, which yields slots 4, 3, 2 and 1.
            int[] pamiecIndeksowTablicyDat = new int[9] { 0x03, 0x02, 0x01, 0x00, 0x04, 0x03, 0x02, 0x01, 0x00 };
            pozycjaIndeksu = Array.IndexOf(pamiecIndeksowTablicyDat, (int)iTabWeryfikacjiDaty);
            // True only when the newest reading is exactly one second after the previous one,
            // meaning a tick was just seen.
            if (dtTest[iTabWeryfikacjiDaty].AddSeconds(-1) == dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + 1]])
            {
                czasPoprzedniejSekundy = dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + 1]];
                czasAktualnejSekundy = dtTest[iTabWeryfikacjiDaty];
                var upyneloOdZegaraRef = stoper.ElapsedMilliseconds;
                stoper.Reset();
                stoper.Start();
                // Ticks 950 to 1050 ms apart are accepted as regular. The first tick sees 0 ms
                // because stoper has not run yet.
                if ((upyneloOdZegaraRef > 950) && (upyneloOdZegaraRef < 1050))
                {
                    // Requires the four readings before the current one to show the same second.
                    for (int i = 2; i < 5; i++)
                    {
                        czasowePrzeskoczenieWykryte = (dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + 1]] ==
                            dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + i]]);
                        if (czasowePrzeskoczenieWykryte == false)
                        {
                            return false;
                        }
                    }
                    usReferenceTime = dtTest[iTabWeryfikacjiDaty];
                    czasOdOstatniejPoprawnejSync.Reset();
                    czasOdOstatniejPoprawnejSync.Start();
                    return true;
                }
                else
                {
                    // An irregular tick is still accepted within 10 s of the last good sync, if
                    // the same four-reading check holds.
                    if (czasOdOstatniejPoprawnejSync.ElapsedMilliseconds < 10000)
                    {
                        for (int i = 2; i < 5; i++)
                        {
                            czasowePrzeskoczenieWykryte = (dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + 1]] ==
                                dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + i]]);
                            if (czasowePrzeskoczenieWykryte == false)
                            {
                                return false;
                            }
                        }
                        // The reference is pushed forward by the time since the last good sync,
                        // and that stopwatch keeps running.
                        usReferenceTime = dtTest[iTabWeryfikacjiDaty].AddMilliseconds(czasOdOstatniejPoprawnejSync.ElapsedMilliseconds);
                        return true;
                    }
                    return false;
                }
            }
            else
            {
                // No tick was seen: the reference is taken from the current reading if the four
                // previous readings agree, and stoper is left running.
                for (int i = 2; i < 5; i++)
                {
                    czasowePrzeskoczenieWykryte = (dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + 1]] ==
                        dtTest[pamiecIndeksowTablicyDat[pozycjaIndeksu + i]]);
                    if (czasowePrzeskoczenieWykryte == false)
                    {
                        return false;
                    }
                }
                usReferenceTime = dtTest[iTabWeryfikacjiDaty];
                czasOdOstatniejPoprawnejSync.Reset();
                czasOdOstatniejPoprawnejSync.Start();
                return true;
            }
        }
    }
}
