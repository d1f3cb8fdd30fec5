/*
 * Wraps a received UDP packet as event data, holding the sender's address and a copy of the
 * payload truncated to the buffer's length.
 */
using System;
using System.Net;

namespace RENSALIN
{
    public class udpEventArgs : EventArgs
    {
        public udpBuffer packetData = new udpBuffer();
        public bool Handled = false;
        public udpEventArgs(EndPoint _device, byte[] _data)
        {
            packetData.ip = (_device as IPEndPoint).Address;

            //copy array
            for (int i = 0; i < Math.Min(_data.Length, packetData.buffer.Length); i++)
            {
                packetData.buffer[i] = _data[i];
            }
        }
    }
}
