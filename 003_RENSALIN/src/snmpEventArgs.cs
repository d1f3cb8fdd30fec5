using System;
using System.Net;

namespace RENSALIN 
{
	/// <summary>
    /// Diese Klasse beschreibt die Daten, die als event an die jeweiligen Recorder zurückgegeben werden
	/// </summary>
	public class snmpEventArgs : EventArgs
	{
		/// <summary>
		/// Gets its own copy, because the socket buffer is reused by the next receive.
		/// </summary>
		public byte[] Data;
        // bool ist zur Detektion verwandt worden, ob ein event gehandelt wurde
        public bool Handled;

        // neben den Daten stehen noch IP und Port mit im Paket
        public IPAddress ip;
        public int port;

		/// <summary>
		/// Copies the whole buffer, including stale trailing bytes.
		/// </summary>
		public snmpEventArgs(EndPoint _device, byte[] _data)
		{
			ip = (_device as IPEndPoint).Address;
			port = (_device as IPEndPoint).Port;
			Data = _data.Clone() as byte[];
		}

        // An den Buffer sind mehr Bytes angehängt, daher werden nur die
        // empfangenen Bytes übernommen
        public snmpEventArgs(EndPoint _device, byte[] _data, int number)
		{
			ip = (_device as IPEndPoint).Address;
			port = (_device as IPEndPoint).Port;
			Data = new byte[number];
			// Copies the smaller of buffer length and count; any remaining bytes of Data stay
			// zero.
			for(int c = 0; c < ((_data.Length < number) ? _data.Length : number); c++)
			{
				Data[c] = _data[c];
			}
		}
	}
}
