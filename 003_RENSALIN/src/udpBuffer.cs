/*
 * Builds and parses fixed-size datagram payloads in two layouts, chosen by whether the first two
 * bytes are uppercase letters. Uppercase commands carry a one-byte length at 6, data from 7 and a
 * BCC in the last byte. Lowercase ones carry a two-byte length at 8–9, a BCC at 10 and data from
 * 11 to the end. A sender sets the command, fills data through SetData, then calls EncodePacket,
 * which writes a 16-bit sum of the data, optionally scrambles the data with a key built from a
 * random byte, the IP address and SiteCode, and folds a header XOR into the BCC. DecodePacket
 * reverses this and checks both.
 */
using System;
using System.Net;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace RENSALIN
{
	public class udpBuffer
	{
		public byte[] buffer;
		public IPAddress ip;
		public bool Encode;
		/// <summary>
		/// Its low and high bytes seed the per-byte offsets in EncodePacket and DecodePacket, so
		/// both ends must use the same value.
		/// </summary>
		public ushort SiteCode = 0;
		/// <summary>
		/// Key byte recovered by the last DecodePacket of an encoded packet.
		/// </summary>
		private byte _randomno;
		public bool GotAnswer;
		public uint CustomerCode;
		public DateTime SendTime = DateTime.Now;
		public byte RandomNo
		{
			get{return _randomno;}
		}
		
		public byte Group
		{
			get{return buffer[4];}
			set{buffer[4] = value;}
		}
		
		public byte Command
		{
			get{return buffer[5];}
			set{buffer[5] = value;}
		}
		
		public uint DataLength
		{
			// The uppercase layout stores one byte, so lengths above 255 are truncated there. The
			// lowercase layout stores a little-endian value in bytes 8 and 9.
			get{return UpperCommand ? (uint)buffer[6] : (uint)(buffer[ 9] << 8 | buffer[ 8]);}
			set{if (UpperCommand)  buffer[6] = (byte)value; 
						 else {buffer[8] = (byte)((value >> 0) & 0xFF); 
							   buffer[9] = (byte)((value >> 8) & 0xFF);}}
		}
		
		public uint MaxDataLength
		{
			// Equals the data size given to Initialise. For example, a 24-byte request on an
			// uppercase command gives 8+24 = 32 bytes, and 32−8 = 24.
			get{return buffer.Length == 32 ? 24 : UpperCommand ? (uint)buffer.Length- 8 : (uint)buffer.Length-11;}
		}

		public uint DataStart
		{
			get{return UpperCommand ? 7u : 11u;}
		}

		public uint BccIndex
		{
			// In the uppercase layout the BCC is the last byte, so its XOR covers the data too. In
			// the lowercase layout it sits at 10 and covers only the header.
			get{return UpperCommand ? (uint)buffer.Length-1 : 10u;}
		}

		private bool UpperCommand
		{
			// Only bytes 0 and 1 are tested because EncodePacket overwrites bytes 2 and 3 with the
			// data sum in the uppercase layout.
			get{return buffer[0] >= 'A' && buffer[0] <= 'Z' && buffer[1] >= 'A' && buffer[1] <= 'Z';}
		}

		
		public udpBuffer() {
			
			Initialise(null, 0, udpCommand.READ, 0, 0, 24, true);
		}
		public udpBuffer(ushort SiteCode) {
			
			Initialise(null, SiteCode, udpCommand.READ, 0, 0, 24, true);
		}

		public udpBuffer(IPAddress ip, udpCommand commandtype, byte grp, byte com) {
			
			Initialise(ip, 0, commandtype, grp, com, 24, false);
		}
		public udpBuffer(IPAddress ip, udpCommand commandtype, byte grp, byte com, uint maxdatalength) {
			
			Initialise(ip, 0, commandtype, grp, com, maxdatalength, false);
		}
		public udpBuffer(IPAddress ip, udpCommand commandtype, byte grp, byte com, uint maxdatalength, bool encode) {
			
			Initialise(ip, 0, commandtype, grp, com, maxdatalength, encode);
		}

		public udpBuffer(IPAddress ip, ushort sitecode, udpCommand commandtype, byte grp, byte com) {
			
			Initialise(ip, sitecode, commandtype, grp, com, 24, true);
		}

		public udpBuffer(IPAddress ip, ushort sitecode, udpCommand commandtype, byte grp, byte com, uint maxdatalength, bool encode) {
			
			Initialise(ip, sitecode, commandtype, grp, com, maxdatalength, encode);
		}
		
		
		private void Initialise(IPAddress ip, ushort sitecode, udpCommand commandtype, byte grp, byte com, uint maxdatalength, bool encode) {
			Encode = encode;
			if (maxdatalength < 24) maxdatalength = 24;
			// The data area is at least 24 bytes. A command other than read, writ or data with at
			// most 255 data bytes gets the 8-byte header, and everything else gets 11; read with
			// 24 gives 35 bytes.
			if (maxdatalength <= 255 && commandtype != udpCommand.read && commandtype != udpCommand.writ && commandtype != udpCommand.data) buffer = new byte[8+maxdatalength]; // READ,WRIT,DATA
			else buffer = new byte[11 + maxdatalength];                       // read,writ,data
			this.ip = ip;
			buffer.Initialize();
			SiteCode = sitecode;
			Group = grp;
			Command = com;
			
			SetCommandString(commandtype);
		}
		
		public ushort GetCommand()
		{
			// Group goes in the high byte and Command in the low byte, matching the ushort
			// SetCommand overloads.
			return (ushort)(buffer[4] << 8| buffer[5]);
		}
		
		public void SetCommand(udpCommand command, bool encode, ushort com) {
			SetCommand(command, encode, (byte)(com >> 8), (byte)com);
		}

		public void SetCommand(udpCommand command, ushort com) {
			SetCommand(command, false, (byte)(com >> 8), (byte)com);
		}

		public void SetCommand(udpCommand command, byte grp, byte com) {
			SetCommand(command, false, grp, com);
		}

		public void SetCommand(udpCommand command, bool encode, byte grp, byte com) {
			SetCommand(command, encode);
			
			buffer[4] = grp;
			buffer[5] = com;
		}
		
		public void SetCommand(udpCommand command) {
			SetCommand(command, false);
		}
		
		/// <summary>
		/// With encode set, the whole buffer is first filled with random non-zero bytes, so any
		/// data left unset carries noise. The command string is written over bytes 0–3 afterwards.
		/// </summary>
		public void SetCommand(udpCommand command, bool encode) {
			if (encode) {
				RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
				rng.GetNonZeroBytes(buffer);
			}
			else
				buffer.Initialize();
			
			SetCommandString(command);
			Encode = encode;
		}
		
		private void CopyString(int start, string str) {
			CopyString(start, str.Length, str);
		}
		
		private void CopyString(int start, int length, string str) {
			int n = 0;
			// Stops at byte 32 whatever the buffer size.
			for(int ctr = start; ctr < Math.Min(start+length,32); ctr++)
				buffer[ctr] = (byte)str[n++];
		}
		
		public void SetCommandString(udpCommand command)
		{
			switch (command) {
			case udpCommand.READ: CopyString(0,"READ"); break;
			case udpCommand.WRIT: CopyString(0,"WRIT"); break;
			case udpCommand.DATA: CopyString(0,"DATA"); break;
			case udpCommand.read: CopyString(0,"read"); break;
			case udpCommand.writ: CopyString(0,"writ"); break;
			case udpCommand.data: CopyString(0,"data"); break;
			}
		}
		
		/// <summary>
		/// Copies at most 23 characters as single bytes and sets the length to characters plus one
		/// for the zero terminator. It then zeroes the rest up to the byte before the last, so
		/// "ABC" gives DataLength 4.
		/// </summary>
		public void SetData(string data) {
			if (data.Length > buffer.Length-1) data = data.Substring(0, 23);
			DataLength = Convert.ToByte(data.Length+1);
			int n = 0;
			for(; n < Math.Min(data.Length, 23); n++)
				buffer[DataStart+n] = (byte)data[n];
			DataLength = (byte)(n+1);
			while(DataStart+n < buffer.Length-1)
				buffer[DataStart+n++] = 0;
		}
		
		public void SetData(uint startbyte, byte[] data) {
			int n = 0;
			// The copy is clipped at the end of the data area, so bytes beyond MaxDataLength are
			// dropped.
			for(uint ctr = DataStart+startbyte; ctr < Math.Min(DataStart+startbyte+data.Length, DataStart+MaxDataLength); ctr++)
				this.buffer[ctr] = data[n++];
		}
		
		public void SetData(uint startbyte, string data) {
			for(int n = 0; n < Math.Min(data.Length, 24); n++)
				buffer[(DataStart+startbyte)+n] = (byte)data[n];
		}
		
		public void SetData(uint startbyte, byte data) {
			buffer[DataStart+startbyte+0] = Convert.ToByte(data & 0xFF);
		}
		
		/// <summary>
		/// Multi-byte values are stored little-endian, low byte first.
		/// </summary>
		public void SetData(uint startbyte, ushort data) {
			buffer[DataStart+startbyte+0] = Convert.ToByte(data & 0xFF);
			buffer[DataStart+startbyte+1] = Convert.ToByte((data >> 8) & 0xFF);
		}
		
		public void SetData(uint startbyte, uint data) {
			buffer[DataStart+startbyte+0] = Convert.ToByte((data >>  0) & 0xFF);
			buffer[DataStart+startbyte+1] = Convert.ToByte((data >>  8) & 0xFF);
			buffer[DataStart+startbyte+2] = Convert.ToByte((data >> 16) & 0xFF);
			buffer[DataStart+startbyte+3] = Convert.ToByte((data >> 24) & 0xFF);
		}
		
		/// <summary>
		/// Reads little-endian by walking from the highest byte down: bytes 0x34, 0x12 give 0x12,
		/// then 0x1234. Four bytes with the top bit set come back negative.
		/// </summary>
		public int GetData(uint startbyte, uint bytes) {
			int ret = 0;
			for(uint ctr = bytes; ctr > 0; ctr--)
				ret = (ret << 8) + buffer[DataStart-1+startbyte+ctr];
			return ret;
		}
		
		public byte[] GetDataBytes(uint startbyte, uint bytes) {
			List<byte> list = new List<byte>();
			for(uint ctr = startbyte+DataStart; ctr < startbyte+DataStart+bytes; ctr++) 
				list.Add(buffer[ctr]);
			return list.ToArray();
		}
		
		public string GetDataString(uint startbyte) {
			string str = "";
			// Stops at the first zero byte or the end of the data area. Bytes 8 to 15 map to the
			// listed characters, and any other byte becomes the char with the same code.
			for(uint ctr = startbyte+DataStart; ctr < (UpperCommand ? BccIndex : (uint)buffer.Length) && buffer[ctr] != 0; ctr++)
			{
				switch (buffer[ctr]) {
				case 8  : str += "€"; break;
				case 9  : str += "£"; break;
				case 10 : str += "ł"; break;
				case 11 : str += "č"; break;
				case 12 : str += "å"; break;
				case 13 : str += "ø"; break;
				case 14 : str += "æ"; break;
				case 15 : str += "_"; break;
				default : str += Convert.ToChar(buffer[ctr]); break;
				}
			}
			return str;
		}
		
		/// <summary>
		/// Packs five bytes: the type, the low 16 bits of CardNo, the low byte of CardSC, then a
		/// byte holding CardSC bits 8–13 in its low six bits and CardNo bits 16–17 in its top two.
		/// CardNo 0x2ABCD with CardSC 0x0105 gives 0xCD, 0xAB, 0x05, 0x81.
		/// </summary>
		public void FillCardData(byte CardType, uint CardNo, ushort CardSC)
		{
			uint ctr = DataStart;
			buffer[ctr++] = CardType;
			buffer[ctr++] = (byte)((CardNo >> 0) & 0xFF);
			buffer[ctr++] = (byte)((CardNo >> 8) & 0xFF);
			buffer[ctr++] = (byte)((CardSC >> 0) & 0xFF);
			buffer[ctr++] = (byte)(((CardSC >> 8) & 0x3F) + (((CardNo >> 16) & 3) << 6));
		}

		public void EncodePacket(bool Encode, ushort SiteCode, uint customercode) {
			this.SiteCode = SiteCode;
			this.CustomerCode = customercode;
			EncodePacket(Encode);
		}
			
		public void EncodePacket(bool Encode, ushort SiteCode) {
			this.SiteCode = SiteCode;
			EncodePacket(Encode);
		}
			
		public void EncodePacket(bool Encode) {
			this.Encode = Encode;
			EncodePacket();
		}
		
		public void EncodePacket()
		{
			// The lowercase layout always carries the wrapping 16-bit sum of the data bytes in
			// bytes 6–7. The uppercase layout carries it only when encoding, in bytes 2–3,
			// replacing those command letters.
			if (!UpperCommand || Encode) {
				// Calculate the CRC
				ushort Len = 0;
				for(uint ctr = DataStart; ctr < (UpperCommand ? BccIndex : (uint)buffer.Length); ctr++)
					Len += buffer[ctr];
				
				// write CRC
				if (UpperCommand) {
					if (buffer[0] == 'R' && buffer[1] == 'E' && buffer[2] == 'A' && buffer[3] == 'D') buffer[1] = (byte)'D'; // NAD compat
					buffer[2] = (byte)((Len >> 0) & 0xFF);
					buffer[3] = (byte)((Len >> 8) & 0xFF);
				} else {
					buffer[6] = (byte)((Len >> 0) & 0xFF);
					buffer[7] = (byte)((Len >> 8) & 0xFF);
				}
			}
			// Unencoded packets end with the BCC equal to the plain XOR of the bytes before
			// BccIndex. Encoded ones store key ^ 0xA5 plus that XOR.
			buffer[BccIndex] = 0;
				
			if (Encode)
			{
				// pre process header to be compatible with NAD devices.
				if (buffer[0] == 'R' && buffer[1] == 'E' && buffer[2] == 'A' && buffer[3] == 'D') buffer[1] = (byte)'D'; // NAD compat
				
				// initialise new CRC generation
				Random random = new Random();
				// The key byte is random.Next(254) + 0xA6, wrapping mod 256. ip must be set here,
				// since byte 3 of its address seeds the chain.
				buffer[BccIndex] = (byte)random.Next(254);
				buffer[BccIndex] += 0xA6;
				byte B = (byte)(ip.GetAddressBytes()[3] + buffer[BccIndex]);
				byte C = (byte)(0x3C + (SiteCode & 0xFF));
				byte D = (byte)(0x63 + (SiteCode >> 8));
				
				// encode the buffer using the CRC
				for(uint ctr = DataStart; ctr < (UpperCommand ? BccIndex : (uint)buffer.Length); ctr++) {
					// Each data byte is XORed with 0xAA or 0x55 by index parity, offset by a
					// SiteCode byte and by the previous encoded byte B, then XORed with the key.
					// This chaining is why DecodePacket must run backward.
					if ((ctr & 1) == 1)
						buffer[ctr] = (byte)((((buffer[ctr] ^ 0xAA) + C) + B) ^ buffer[BccIndex]);
					else
						buffer[ctr] = (byte)((((buffer[ctr] ^ 0x55) + D) + B) ^ buffer[BccIndex]);
					B = buffer[ctr];
				}
				// The receiver recovers the key as (BCC byte − header XOR) ^ 0xA5.
				buffer[BccIndex] ^= 0xA5;
			}
			
			// prepare header BCC
			byte BCC = 0;
			for(uint ctr = 0; ctr < BccIndex; ctr++) BCC ^= buffer[ctr];
			
			// write encoded BCC
			buffer[BccIndex] += BCC;
		}

		public bool DecodePacket(ushort SiteCode)
		{
			this.SiteCode = SiteCode;
			return DecodePacket();
		}
		
		/// <summary>
		/// A BCC equal to the header XOR marks an unencoded packet. Uppercase ones are accepted at
		/// once, while lowercase ones still go through the sum check. Otherwise the key is
		/// recovered and the data unscrambled in place, and a sum mismatch restores the buffer from
		/// Backup and returns false.
		/// </summary>
		public bool DecodePacket()
		{
			// Expect errors, so keep backup
			byte[] Backup = buffer.Clone() as byte[];
			
			// generate original BCC
			byte BCC = 0;
			uint ctr;
			for(ctr = 0; ctr < BccIndex; ctr++) BCC ^= buffer[ctr];
			
			if (buffer[BccIndex] == BCC)
			{
				// NAD Compatible Header
				if (UpperCommand) return true;
			} else {
				// Generate decoding CRC
				byte B = (byte)(0x3C + SiteCode   & 0xFF);
				byte C = (byte)(0x63 + (SiteCode >> 8) & 0xFF);
				byte D = (byte)(((buffer[BccIndex] - BCC) ^ 0xA5));
				_randomno = D;
				
				// decode the buffer using the CRC
				for(uint n = UpperCommand ? BccIndex-1 : (uint)buffer.Length-1; n > DataStart; n--) {
					if ((n & 1) == 1)
						buffer[n] = (byte)((((buffer[n] ^ D) - buffer[n-1]) - B) ^ 0xAA);
					else
						buffer[n] = (byte)((((buffer[n] ^ D) - buffer[n-1]) - C) ^ 0x55);
				}
				// The first data byte was chained on byte 3 of the IP address plus the key, so
				// decoding needs the same address that was used when encoding.
				buffer[DataStart] = (byte)((((buffer[DataStart] ^ D) - ip.GetAddressBytes()[3]) - D) - B ^ 0xAA);
			}

			// Calculate the secondary CRC
			ushort Len = 0;
			for(uint n = DataStart; n < (UpperCommand ? BccIndex : (uint)buffer.Length); n++)
				Len += buffer[n];

			// Calculate the BCC CRC (write now so that application can read it - all non encoded commands do this (NAD))
			BCC = 0;
			for(uint n = 0; n < BccIndex; n++) BCC ^= buffer[n];
			// The plain BCC is written back so decoded packets look like unencoded ones to
			// callers.
			buffer[BccIndex] = BCC;

			// If the BCC CRC is verified, try checking if the secondary CRC matches
			if (Len == (UpperCommand ? (byte)(buffer[2] & 0xFF) +((buffer[3] & 0xFF) << 8) : (byte)(buffer[6] & 0xFF) + ((buffer[7] & 0xFF) << 8)))
				return true;

			// restore buffer
			for(int n = 0; n < buffer.Length; n++) buffer[n] = Backup[n];
			return false;
		}
	}
}
