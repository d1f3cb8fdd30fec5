using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace RENSALIN
{
    /// <summary>
    /// Die 'Devices'-Klasse ist die Collection für Geräte. Da es keine Unique-ID gibt, erscheint aktuell als Identifikation das Tupel {Gerätenummer, IP} hilfreich.
    /// Gegebenenfalls könnte auch die Seriennummer hilfreich sein.
    /// </summary>
    public class Devices 
    {
        /// <summary>
        /// Der Standard-Pfad auf einem Stick
        /// </summary>
        public const string RensalinPath = "RENSALIN\\KST\\";

        /// Hierin werden alle Geräte eingetragen.
        public List<Device> Items = new List<Device>();

        /// <summary>
        /// Timeout-Millisekunden für Suche
        /// </summary>
        public int SearchTimeOut = 5000;

        /// <summary>
        /// Indexer zur Gerätezugriff.
        /// </summary>
        /// <param name="id">Die ID des Gerätes</param>
        /// <returns>Gibt das Gerät mit der ID zurück, wenn dieses vorhanden ist</returns>
        public Device this[string id]
        {
            get
            {
                foreach (Device au in Items)
                {
                    if (au.device_id.Equals(id)) return au;
                }
                return null;
            }
        }
        /// <summary>
        /// Indexer zur Gerätezugriff.
        /// </summary>
        /// <param name="deviceno">Die ID des Gerätes</param>
        /// <returns>Gibt das Gerät mit der ID zurück, wenn dieses vorhanden ist</returns>
        /// <remarks>Momentan wird das erste gefundene Gerät zurückgegeben. Wenn in den Ergebnissen mehrdeutige Gerätenummern auftreten, ist dies verbesserungswürdig.</remarks>
        public Device this[UInt16 deviceno]
        {
            get
            {
                foreach (Device au in Items)
                {
                    // Returns the first match, with no check for duplicates. Unlike
                    // DeviceCollection, an ambiguous number silently goes to the earliest entry in
                    // Items.
                    if (au.DeviceNo == deviceno) return au;
                }
                return null;
            }
        }
        private udpSocket us = new udpSocket();

        /// <summary>
        /// Fügt ein Offline-Gerät zur Collection hinzu
        /// </summary>
        public void AddDevice(UInt16 deviceno)
        {
            // Checks by number only, so several CSV files for the same device end up on one entry.
            if (!Items.Exists(x => x.DeviceNo == deviceno))
            {
                Device device = new Device();

                // A null IP marks the device as offline and keeps it out of the IP duplicate
                // check.
                device.IP = null;
                device.DeviceNo = deviceno;
                device.FoundHere = "\\rensalin\\kst";

                Items.Add(device);
            }

        }
        /// <summary>
        /// Fügt ein Online-Gerät zur Collection hinzu
        /// </summary>
        /// <param name="ip">Die IP des neuen Gerätes</param>
        /// <param name="sFound">Wo wurde das Gerät her gefunden, Also UDP oder KST-File.</param>
        public void AddDevice(System.Net.IPAddress ip, string sFound)
        {
            // Deduplication is by IP only, so repeated replies from one device add one entry.
            if (!Items.Exists(x => x.IP != null && x.IP.Equals(ip)))
            {
                Device device = new Device(ip, us);
                device.IP = ip;
                device.FoundHere = sFound;

                Items.Add(device);
            }
        }

        /// <summary>
        /// Spricht die Netzwerkgeräte an.
        /// </summary>
        public void SearchOnlineDevices(int timeout)
        {
            // The value stays set for later parameterless calls.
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

                us.OnReceive += e;

                // Blocks the calling thread for SearchTimeOut milliseconds, and only replies in
                // this window are added. The default of 5000 holds a UI thread for five seconds.
                us.SendPacket(sendData); // Einschalten des Listeners
                System.Threading.Thread.Sleep(SearchTimeOut);
            }
            catch (Exception oe)
            {
                // Errors end up only in a dialog, and the caller sees the same result as an empty
                // search.
                MessageBox.Show("Fehler beim Senden des UDP-Pakets: " + oe, "Fehler", MessageBoxButtons.OK);
            }
            finally
            {
                us.OnReceive -= e; // und Ausschalten des Listeners. Momentan wird nur so eine Art Kommunikation im Hintergrund aufgemacht != stateless
            }

        }
        /// <summary>
        /// Event-Handler für das Device-Enums. Fügt lediglich den Eventark ein Gerät hinzu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Enthält die UDP-Packet-Infos des antwortenden Gerätes.</param>
        private void us_OnReceive(object sender, udpEventArgs e)
        {
            // Only group 0, command 1 answers are treated as device replies.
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
                // Skips drives that are not ready. Name ends in a backslash, so adding
                // RensalinPath gives a full path.
                if (a.IsReady) Vols.Add(a.Name);
            }
            return Vols.ToArray();
        }
        /// <summary>
        /// Ermittelt alle auf den angemeldeten Laufwerken vorhandenen KST-Dateien. Dazu wird
        /// <code>DRIVE\rensalin\KST</code> durchsucht
        /// </summary>
        public void SearchKstSticks()
        {
            string[] drives;
            drives = GetActiveDrives();

            foreach (string sPath in drives)
            {
                if (Directory.Exists(sPath + RensalinPath))
                {
                    // Only top-level CSV files are found.
                    string[] f = Directory.GetFiles(sPath + RensalinPath, "*.csv");
                    foreach (string sFile in f)
                    {
                        // The text before the first '-' in the file name must fit a UInt16 (0 to
                        // 65535), so "42-abc.csv" gives 42. Other files are skipped.
                        UInt16 deviceno;
                        if (!UInt16.TryParse(Path.GetFileNameWithoutExtension(sFile).Split('-')[0], out deviceno)) continue;
                        AddDevice(deviceno);
                        Device fDevice = this[deviceno];
                        if(fDevice != null) fDevice.KSTFiles.Add(sFile);
                    }
                }
            }
        }

        /// <summary>
        /// Ermittelt alle im Pfad stPath vorhandenen KST-Dateien.
        /// </summary>
        public void SearchKstSticks(string stPath)
        {
            string[] f = Directory.GetFiles(stPath + "\\", "*.csv");
            foreach (string sFile in f)
            {
                try
                {
                    // Same rule as above, but bad file names are skipped one by one.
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
            foreach (Device d in Items)
            {
                d.GetKSTs();
            }
        }
    }
}
