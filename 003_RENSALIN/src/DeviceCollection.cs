using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace RENSALIN
{
    /// <summary>
    /// Die Collection für Geräte. Da es keine Unique-ID gibt, erscheint aktuell als Identifikation das Tupel {Gerätenummer, IP} hilfreich.
    /// Gegebenenfalls könnte auch die Seriennummer hilfreich sein.
    /// </summary>
    public class DeviceCollection : List<Device>
    {
        /// <summary>
        /// Der Standard-Pfad auf einem Stick
        /// </summary>
        public const string RensalinPath = "RENSALIN\\KST\\";
        /// <summary>
        /// Timeout-Millisekunden für Suche
        /// </summary>
        public int SearchTimeOut = 5000;

        private udpSocket _s;

        /// <summary>
        /// Indexer zur Gerätealesauswahl.
        /// </summary>
        /// <param name="deviceno">Die ID des Gerätes</param>
        /// <returns>Gibt das Gerät mit der ID zurück, wenn dieses vorhanden ist</returns>
        /// <exception cref="Exception">Wenn es mehr als ein Gerät mit der ID gibt. </exception>
        public Device this[UInt16 deviceno]
        {
            get
            {
                Device fDev = null;
                foreach (Device au in this)
                {
                    if (au.DeviceNo == deviceno) 
                    {
                        // Throws instead of picking one of the matches. The loop in
                        // SearchKstSticks() does not catch this, so it stops the whole scan, while
                        // the path overload skips that file.
                        if (fDev != null) throw new Exception("Mehrere Geräte mit gleicher Gerätenummer"); 
                        fDev = au;
                    }
                }
                return fDev;
            }
        }
        /// <summary>
        /// Indexer zur Gerätealesauswahl.
        /// </summary>
        /// <param name="id">Die ID des Gerätes</param>
        /// <returns>Gibt das Gerät mit der ID zurück, wenn dieses vorhanden ist</returns>
        public Device this[string id]
        {
            get
            {
                foreach (Device au in this)
                {
                    if (au.device_id.Equals(id)) return au;
                }
                return null;
            }
        }

        public DeviceCollection()
        {
            _s = new udpSocket();
        }

        public DeviceCollection(udpSocket socket)
        {
            _s = socket;
            // A null socket is replaced so that _s is never null.
            if (_s == null) _s = new udpSocket();
        }

        /// <summary>
        /// Fügt ein Offline-Gerät zur Collection hinzu
        /// </summary>
        public void AddDevice(UInt16 deviceno)
        {
            // Offline devices are deduplicated by number, so several CSV files for one number
            // collect on a single entry.
            if (!this.Exists(x => x.DeviceNo == deviceno))
            {
                Device device = new Device();

                // A null IP marks the entry as offline, and the online overload skips such entries
                // when it checks for duplicates.
                device.IP = null;
                device.DeviceNo = deviceno;
                device.FoundHere = "\\rensalin\\kst";

                this.Add(device);
            }

        }
        /// <summary>
        /// Fügt ein Online-Gerät zur Collection hinzu
        /// </summary>
        public void AddDevice(System.Net.IPAddress ip, string sFound)
        {
            // Online devices are deduplicated by IP only. A device that answers several times
            // during one search is added once.
            if (!this.Exists(x => x.IP != null && x.IP.Equals(ip)))
            {
                Device device = new Device(ip, _s);
                device.IP = ip;
                device.FoundHere = sFound;

                this.Add(device);
            }
        }
        /// <summary>
        /// Spricht die Netzwerkgeräte an.
        /// </summary>
        public void SearchOnlineDevices(int timeout)
        {
            // The timeout is stored and also applies to later calls without a parameter.
            SearchTimeOut = timeout;

            SearchOnlineDevices();
        }
        /// <summary>
        /// Spricht die Netzwerkgeräte an.
        /// </summary>
        public void SearchOnlineDevices()
        {
            udpSocket.OnReceiveEvent e = new udpSocket.OnReceiveEvent(us_OnReceive);
            try
            {

                udpBuffer sendData = new udpBuffer(System.Net.IPAddress.Parse("255.255.255.255"), udpCommand.READ, 0, 1);

                _s.OnReceive += e;

                _s.SendPacket(sendData); // Einschalten des Listeners
                // Blocks the calling thread for SearchTimeOut milliseconds. Only replies that
                // arrive in this window reach us_OnReceive, and later replies are ignored. With
                // the default of 5000, a call from the UI thread freezes the form for five
                // seconds.
                System.Threading.Thread.Sleep(SearchTimeOut);
            }
            catch (Exception oe)
            {
                // The error is only shown in a dialog, so the caller cannot tell a failed send
                // from a search that found nothing.
                MessageBox.Show("Fehler beim Senden des UDP-Pakets: " + oe, "Fehler", MessageBoxButtons.OK);
            }
            finally
            {
                _s.OnReceive -= e; // und Ausschalten des Listeners. Momentan wird nur so eine Art Kommunikation im Hintergrund aufgemacht != stateless
            }

        }
        /// <summary>
        /// Event-Handler für das Device-Enums. Fügt lediglich den Eventark ein Gerät hinzu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Enthält die UDP-Packet-Infos des antwortenden Gerätes.</param>
        private void us_OnReceive(object sender, udpEventArgs e)
        {
            // Only answers with group 0 and command 1 count as devices. All other packets seen
            // during the search are dropped.
            if (e.packetData.Group == 0 && e.packetData.Command == 1)
            {
                AddDevice(e.packetData.ip, "Broadcast");
            }
        }
        /// <summary>
        /// Ermittelt eine Liste der im System als 'Ready' angemeldetetn Laufwerke
        /// </summary>
        public static string[] GetActiveDrives()
        {
            List<string> Vols = new List<string>();
            System.IO.DriveInfo[] dr = System.IO.DriveInfo.GetDrives();
            foreach (System.IO.DriveInfo a in dr)
            {
                // Drives that are not ready, such as an empty card reader, are skipped so the
                // directory checks below do not fail on them. Name has the form "C:\", so the path
                // becomes "C:\RENSALIN\KST\".
                if (a.IsReady) Vols.Add(a.Name);
            }
            return Vols.ToArray();
        }

        /// <summary>
        /// Ermittelt alle auf den angemeldeten Laufwerken vorhandenen KST-Dateien. Dazu wird
        /// "DRIVE\rensalin\KST" durchsucht
        /// </summary>
        public void SearchKstSticks()
        {
            string[] drives;
            drives = GetActiveDrives();

            foreach (string sPath in drives)
            {
                if (Directory.Exists(sPath + RensalinPath))
                {
                    // Only looks at the top level of the folder; subfolders are not searched.
                    string[] f = Directory.GetFiles(sPath + RensalinPath, "*.csv");
                    foreach (string sFile in f)
                    {
                        // The part of the file name before the first '-' must be a number from 0
                        // to 65535, so "123-x.csv" gives 123. Other files are skipped.
                        UInt16 deviceno;
                        if (!UInt16.TryParse(Path.GetFileNameWithoutExtension(sFile).Split('-')[0], out deviceno)) continue;
                        AddDevice(deviceno);
                        Device fDevice = this[deviceno];
                        if (fDevice != null) fDevice.KSTFiles.Add(sFile);
                    }
                }
            }
        }

        /// <summary>
        /// Ermittelt alle im Pfad stPath vorhandenen KST-Dateien.
        /// </summary>
        public void SearchKstSticks(string stPath)
        {
            string[] f = Directory.GetFiles(stPath+"\\", "*.csv");
            foreach (string sFile in f)
            {
                try
                {
                    // Same name rule as above, but a file that fails to parse or causes an
                    // ambiguous lookup is skipped and the loop goes on.
                    UInt16 deviceno = System.Convert.ToUInt16(Path.GetFileNameWithoutExtension(sFile).Split('-')[0]);
                    AddDevice(deviceno);
                    Device fDevice = this[deviceno];
                    if (fDevice != null) fDevice.KSTFiles.Add(sFile);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Lädt alle KSTen der Devices.
        /// </summary>
        public void GetAllKSTs()
        {
            foreach (Device d in this)
            {
                d.GetKSTs();
            }
        }
    }
}
