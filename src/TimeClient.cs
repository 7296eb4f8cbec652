using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace UsMon
{
    /// <summary>
    /// Opens a UDP socket bound to the first IPv4 address of the adapter whose MAC is stored in
    /// settings, connected to the device at the configured IP and port. If no attempt succeeds, the
    /// user gets a warning and the object is still created.
    /// </summary>
    public class TimeClient
    {
        public static readonly DateTime JAN_01_2000 = DateTime.SpecifyKind(new DateTime(2000, 1, 1, 0, 0, 0), DateTimeKind.Utc);
        static UsMon.Properties.Settings set;
        private Socket client;	// network interface

        private int port;	
       
        private int localPort = 9054;
        private int iLicz;

        private IPEndPoint ipEndPoint;
        
        public TimeClient(int numerPortu)
        {
            set = UsMon.Properties.Settings.Default;           
            IPAddress[] localIPs;
            localIPs = Dns.GetHostAddresses(Dns.GetHostName());
            for(int i=0;i<localIPs.Length;i++)
            {
                bool czyPetlic = true;
                // The socket of a failed pass is closed and a new one is made, so a failed attempt
                // leaves nothing bound for the next one.
                if (client != null)
                {
                    client.Close();
                }
                client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);	
                // Receive calls on this socket throw a SocketException after 3000 ms without data
                // instead of blocking forever.
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);                    
                // Mono turns address reuse on for every socket; off, a taken port fails Bind as on Windows.
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                
            if (localIPs[i].AddressFamily == AddressFamily.InterNetwork)
                {                    
                    IPEndPoint lepIp = null;
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // PhysicalAddress.ToString gives uppercase hex with no separators, so the
                        // stored MAC has to use the same format to match.
                        if (ni.GetPhysicalAddress().ToString() == set.NetworkInterfaceMacAddress)
                        {                            
                            IPInterfaceProperties properties = ni.GetIPProperties();

                            // first ipv4 address of the selected network adapter
                            foreach (UnicastIPAddressInformation x in properties.UnicastAddresses)
                            {
                                if (x.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    lepIp = new IPEndPoint(x.Address, localPort);
                                    break;
                                }
                            }
                            break;
                        }
                    }                    
                    try
                    {
                        IPAddress adresSerwera = IPAddress.Parse(set.IpAddress);

                        port = set.UdpPort;
                        ipEndPoint = new IPEndPoint(adresSerwera, port);

                        // Steps up from localPort one port per failed Bind (9054, 9055, ...) until
                        // Bind succeeds. iLicz is a field, so the offset carries over into later
                        // passes.
                        while (czyPetlic)
                        {
                            try
                            {
                                client.Bind(lepIp);
                                czyPetlic = false;
                            }
                            catch (System.Exception)
                            {
                                iLicz++;
                                lepIp.Port = localPort + iLicz;
                                czyPetlic = true;
                            }
                        }
                        // Connect on a UDP socket only sets the default peer, so Send needs no
                        // address and datagrams from other sources are filtered out.
                        client.Connect(ipEndPoint);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // poprawnie zainicjalizowano gniazdo klienta, opuszczamy pętlę.
                    return;
                }                
            }
            System.Windows.Forms.MessageBox.Show("Nie mozna ustalić interfejsu podsieci " + set.IpAddress + ".\nW konfiguracji programu należy wskazać inny interfejs sieciowy lub zmienić adres IP serwera.",
                Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // gniazdo klienta
        public Socket ClientSocket
        {
            get { return client; }
        }

        public IPEndPoint ZdalnySerwer
        {
            get { return ipEndPoint; }
        }

        //
        // Przykład: Wywołanie metody ConstructEpochTimeFrame konstruuje ramkę 11-bajtową cyfrową
        // zgodną z CPL-UsWymianaDanychUDP z bieżącym czasem i zwraca ją do wywołującego programu.       
        public byte[] ConstructEpochTimeFrame(DateTime currentTime)
        {
            /* 5.1.Aktualizacja Zegara Urządzenia(Komenda 0x5A)
            Ramka składa się z dwóch cyfrowych bajtów synchronizacji (0x55), bajtu komendy (0x5A) i 6-bajtowego znacznika czasowego.
            Ponadto ramka posiada dwa cyfrowe bajty końcowe (0xAA) na końcu ramki. Znacznik czasowy zawiera 4 bajty sekund czasu epoki i
            2 bajty milisekund, 2B+1B+6B+2B==11B 
            */

            int epochs = ConvDateTimeToEpoch(currentTime);
            Int16 ms = Convert.ToInt16(currentTime.Millisecond);
            byte[] frame = new byte[11];
            // BitConverter uses host byte order, which is little endian on Windows, and that
            // matches the frame layout.
            byte[] epoch_array = BitConverter.GetBytes(epochs);
            byte[] ms_array = BitConverter.GetBytes(ms);
            frame[0] = 0x55;
            frame[1] = 0x55;
            frame[2] = 0x5A;
            // Little endian from least significant byte
            frame[3] = epoch_array[0];  // Least significant byte
            frame[4] = epoch_array[1];
            frame[5] = epoch_array[2];
            frame[6] = epoch_array[3];   // Most significant byte
            frame[7] = ms_array[0];  // Least significant byte
            frame[8] = ms_array[1];  // Most significant byte
            frame[9] = 0xAA;
            frame[10] = 0xAA;
            return frame;
        }

        /// <summary>
        /// Metoda zwraca czas UTC jaki jest w ramce
        /// </summary>
        /// <param name="znacznikCzasu"></param>
        /// <returns></returns>
        public DateTime Time6BytesToDT(byte[] znacznikCzasu)
        {
            byte[] byteArrayCzasu = new byte[4];
            byte[] byteArrayMs = new byte[2];

            // 4 bajty z ramki odpowiadają specyfikacji sekund. Wartość odbierana w formacie cyfrowym UTC.
            byteArrayCzasu[0] = znacznikCzasu[0];
            byteArrayCzasu[1] = znacznikCzasu[1];
            byteArrayCzasu[2] = znacznikCzasu[2];
            byteArrayCzasu[3] = znacznikCzasu[3];

            //pozostałe 2 odpowiadać będą milisekundom.
            byteArrayMs[0] = znacznikCzasu[4];
            byteArrayMs[1] = znacznikCzasu[5];

            Int32 epochCzas = BitConverter.ToInt32(byteArrayCzasu, 0);
            Int16 msCzas = BitConverter.ToInt16(byteArrayMs, 0);
            // Milliseconds are added as read, so a value above 999 spills into the next second.
            return ConvEpochToDateTime(epochCzas).AddMilliseconds(Convert.ToDouble(msCzas));
        }

        /// <summary>
        /// Konwersja z epoch (sekundy od 2000.01.01 UTC) do znacznika czasu UTC
        /// </summary>
        /// <param name="epochTime"></param>
        /// <returns></returns>
        private DateTime ConvEpochToDateTime(int epochTime)
        {            
            return JAN_01_2000.AddSeconds(epochTime);
        }

        /// <summary>
        /// Konwersja znacznika czasu -> do epoch (sekundy od 2000.01.01 UTC)
        /// </summary>
        /// <param name="time">UTC</param>
        /// <returns>epoch</returns>
        private int ConvDateTimeToEpoch(DateTime time)
        {
            try
            {
                TimeSpan timeSpan = time.Subtract(JAN_01_2000);
                // The cast truncates toward zero, dropping the fraction of a second that the frame
                // sends separately as milliseconds. The int range covers about 68 years either
                // side of 2000.
                return (int)timeSpan.TotalSeconds;
            }
            catch (System.FormatException)
            {
                MessageBox.Show("Niepoprawny format daty", "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }
    }
}
