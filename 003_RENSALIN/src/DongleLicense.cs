/*
 * Reads the program licence by first asking a network dongle over UDP for a 6-byte address and
 * then decrypting a licence file with a key built from that address. GetString calls
 * CheckDongle(udpSocket, IPAddress), which builds a READ request, keeps a clone of it, exchanges
 * it through DoPacket and hands reply and clone to CheckDongle(udpBuffer, byte[]). That method
 * checks the echoed bytes and returns the address as 12 hex digits. CheckLicense then uses those
 * digits to decrypt the file and check its header. SendRequest and the buffer overload of
 * CheckDongle split the same exchange into a send step and a later check step, and EncryptString
 * and DecryptString share one key derivation and one hex format.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RENSALIN
{
    /// <summary>
    /// Functions that help to read the program licence from dongle and license-file
    /// </summary>
    public static class DongleLicense
    {
        /// <summary>
        /// Passed both to every udpBuffer built here and to DecodePacket, so a request and the
        /// decoding of its reply use the same value.
        /// </summary>
        private const ushort SiteCode = 999;

        /// <summary>
        /// Parse the license-file
        /// </summary>
        public static bool CheckLicense(ref string result, string ProgrammName, string MacAddress)
        {
            // Returns true with the licence text in result, or false with a German message.
            // Licence.Key is looked for in the directory part of the ini path that ConfigDir
            // returns. MacAddress must hold at least 12 characters, as CheckDongle produces.
            string licencePath = ConfigDir.GetPath("Renroren.ini", "Renroren", System.Windows.Forms.Application.ExecutablePath);
            licencePath = Path.GetDirectoryName(licencePath) + @"\Licence.Key";

            // Only the bare file name goes into the message, not the full path.
            if (!File.Exists(licencePath))
            {
                result = "Lizenz-Datei nicht gefunden (" + Path.GetFileName(licencePath) + ")";
                return false;
            }

            try
            {
                // read key from file and decrypt
                string[] SerNo = File.ReadAllLines(licencePath);

                // Only the text between the first and second '=' of line one is used. A missing
                // line or a missing '=' throws IndexOutOfRangeException, and the catch below turns
                // that into the faulty-file message. Because the key joins the dongle address and
                // this serial, a file only decrypts for that pairing.
                string sKey = "MAC:" + MacAddress + "/SerNo:" + SerNo[0].Split(new char[] { '=' })[1].Trim();
                // The second line holds the ciphertext as hex pairs, in the form EncryptString
                // writes.
                string sData = SerNo[1].Split(new char[] { '=' })[1].Trim();

                // A wrong key, bad padding or invalid hex makes DecryptString return null, so the
                // header check is skipped and the failure message is used.
                string xxx = DecryptString(sData, sKey);
                if (xxx != null)
                {
                    string[] arr = xxx.Split(new char[] { ' ' });
                    // The decrypted text is split on single spaces. Tokens 0 to 6 must form the
                    // fixed header, with ProgrammName at index 5, so a file made for another
                    // program fails. Fewer than seven tokens throw, and the throw is caught below.
                    if ((arr[0] == "Contoso") &&
                            (arr[1] == "Devices") &&
                            (arr[2] == "-") &&
                            (arr[3] == "Lizenz") &&
                            (arr[4] == "für") &&
                            (arr[5] == ProgrammName) &&
                            (arr[6] == "-"))
                    {
                        // Everything after the seventh token is joined again with single spaces.
                        // With exactly seven tokens, result becomes an empty string.
                        result = String.Join(" ", arr, 7, arr.Length - 7);
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                // The exception is only written to the console, and control falls through to the
                // same message a header mismatch gets.
                Console.WriteLine(x.Message);
            }


            // Inserting from the right keeps the earlier offsets valid, so "001122334455" becomes
            // "00-11-22-33-44-55". This message means the dongle answered but the file did not
            // check out.
            result = "Der Dongle ist erreichbar" + "\n\n" +
                "MAC-Adresse: " + (MacAddress.Substring(0, 12).Insert(10, "-").Insert(8, "-").Insert(6, "-").Insert(4, "-").Insert(2, "-")) + "\n\n" +
                "Lizenz-Datei fehlerhaft" + "\n";

            return false;
        }

        /// <summary>
        /// A null from CheckDongle means a timeout or a reply that failed the echo check, and in
        /// that case the licence file is not read at all.
        /// </summary>
        public static bool GetString(ref string result, udpSocket udpS, IPAddress ip, string ProgrammName)
        {
            string MacAddress = DongleLicense.CheckDongle(udpS, ip);
            if (MacAddress == null)
            {
                result = "Dongle antwortet nicht";
                return false;
            }
            return DongleLicense.CheckLicense(ref result, ProgrammName, MacAddress);
        }

        /// <summary>
        /// Builds the same READ request as CheckDongle(udpSocket, IPAddress) and sends it without
        /// waiting. The reply must later be passed, together with the clone returned in udpB_Copy,
        /// to CheckDongle(udpBuffer, byte[]).
        /// </summary>
        public static void SendRequest(udpSocket udpS, IPAddress ip, ref Byte[] udpB_Copy)
        {
            udpBuffer udpB = new udpBuffer(SiteCode);
            udpB.ip = ip;
            udpB.SetCommand(udpCommand.READ, true, 0, 5);
            udpB.DataLength = 24;
            udpB.SetData(0, 1);
            udpB.Encode = true;
            // The clone is taken before sending because the later check compares the reply against
            // the buffer as it is here.
            udpB_Copy = udpB.buffer.Clone() as byte[];

            udpS.SendPacket(udpB);
        }

        /// <summary>
        /// Compares a reply with the clone of its request and extracts the dongle address as 12
        /// uppercase hex digits. On a mismatch it logs both buffers to Debug.log and returns null.
        /// The clone is changed in place by the XOR below, so each clone can be checked only once.
        /// </summary>
        public static string CheckDongle(udpBuffer udpB, Byte[] udpB_Copy)
        {
            string licencePath = ConfigDir.GetPath("Renroren.ini", "Renroren", System.Windows.Forms.Application.ExecutablePath);
            licencePath = Path.GetDirectoryName(licencePath) + @"\Debug.log";

            // Decodes the reply in place with the same SiteCode used to build the request.
            udpB.DecodePacket(SiteCode);

            // Bytes 8 to 20 of the reply must equal the request's bytes XORed with 0x5A and then
            // nibble-swapped. For example, request byte 0x12 XOR 0x5A gives 0x48, so the reply
            // must hold 0x84.
            for (byte i = 1; i <= 13; i++)
            {
                udpB_Copy[7 + i] = (byte)(udpB_Copy[7 + i] ^ 0x5A);
                if (udpB.buffer[7 + i] != (byte)(((udpB_Copy[7 + i] >> 4) & 0x0F) | ((udpB_Copy[7 + i] << 4) & 0xF0)))
                {
                    string dbg = "";
                    // Writes the reply and then the request as space-separated hex, each line
                    // stamped with the short time, so both sides of the mismatch can be compared.
                    foreach (byte b in udpB.buffer) dbg += " " + b.ToString("X2");
                    File.AppendAllText(licencePath, DateTime.Now.ToShortTimeString() + " Vergleichs-Fehler" + dbg + "\r\n", Encoding.ASCII);

                    dbg = "";
                    foreach (byte b in udpB_Copy) dbg += " " + b.ToString("X2");
                    File.AppendAllText(licencePath, DateTime.Now.ToShortTimeString() + " Vergleichs-Fehler" + dbg + "\r\n", Encoding.ASCII);

                    return null;
                }
            }

            // Reply bytes 21 to 30 are reduced by the request bytes with byte wrap-around, so 0x05
            // minus 0x10 gives 0xF5. Only bytes 23 to 28 are used below.
            for (byte i = 21; i <= 30; i++)
                udpB.buffer[i] = (byte)(udpB.buffer[i] - udpB_Copy[i]);

            // Alignment 2 pads a one-digit value with a space, which Replace turns into a leading
            // zero. So 0x0A becomes " A" and then "0A", and the result is always 12 characters.
            return
                String.Format("{0,02:X}{1,02:X}{2,02:X}{3,02:X}{4,02:X}{5,02:X}",
                udpB.buffer[23], udpB.buffer[24], udpB.buffer[25], udpB.buffer[26], udpB.buffer[27], udpB.buffer[28]).Replace(" ", "0");
        }

        /// <summary>
        /// Synchronous form of the exchange. DoPacket takes udpB by reference, and the buffer it
        /// leaves there is checked as the reply. A failed DoPacket is logged as a timeout and gives
        /// null.
        /// </summary>
        public static string CheckDongle(udpSocket udpS, IPAddress ip)
        {
            string licencePath = ConfigDir.GetPath("Renroren.ini", "Renroren", System.Windows.Forms.Application.ExecutablePath);
            licencePath = Path.GetDirectoryName(licencePath) + @"\Debug.log";

            udpBuffer udpB = new udpBuffer(SiteCode);
            udpB.ip = ip;
            udpB.SetCommand(udpCommand.READ, true, 0, 5);
            udpB.DataLength = 24;
            udpB.SetData(0, 1);
            udpB.Encode = true;
            // The clone must be taken before DoPacket, since udpB then holds the reply.
            Byte[] udpB_Copy = udpB.buffer.Clone() as byte[];


            if (!udpS.DoPacket(ref udpB))
            {
                File.AppendAllText(licencePath, DateTime.Now.ToShortTimeString() + " Dongle-Time-Out" + "\r\n", Encoding.ASCII);
                return null;
            }

            return DongleLicense.CheckDongle(udpB, udpB_Copy);
        }

        /// <summary>
        /// encrypt clear text 'Data' with the Key string "sKey"
        /// </summary>
        public static string EncryptString(string Data, string sKey)
        {
            // Produces the uppercase hex string that DecryptString reads back, using the same key
            // derivation and IV. Any error yields null.
            try
            {
                using (MemoryStream mStream = new MemoryStream(1024))
                {
                    Rijndael aes = Rijndael.Create();

                    // The key string is padded with '#' or cut to exactly 32 characters. With
                    // single-byte characters this gives a 32-byte, 256-bit key, and the
                    // 16-character IV text gives the 16-byte block IV.
                    aes.Key = Encoding.Default.GetBytes(sKey.PadRight(32, '#').Substring(0, 32));
                    aes.IV = Encoding.Default.GetBytes(" Contoso Devices");

                    using (CryptoStream crStream = new CryptoStream(mStream, aes.CreateEncryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(crStream))
                        {
                            String rData = null;
                            try
                            {
                                sw.Write(Data);
                                sw.Flush();
                                // FlushFinalBlock writes the padded last block, without which the
                                // tail of Data would be missing. With the default PKCS7 padding
                                // even an empty Data yields one 16-byte block, which is 32 hex
                                // characters.
                                crStream.FlushFinalBlock();

                                mStream.Position = 0;

                                // The stream is read from its start, and each byte is written as
                                // two uppercase hex digits.
                                while (mStream.Position < mStream.Length)
                                    rData += mStream.ReadByte().ToString("X2");
                            }
                            catch (Exception x)
                            {
                                // An error here leaves rData null, which is what the method then
                                // returns.
                                Console.WriteLine("An error occurred: {0}", x.Message);
                            }

                            return rData;
                        }
                    }
                }
            }
            catch (CryptographicException x)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", x.Message);
                return null;
            }
            catch (UnauthorizedAccessException x)
            {
                Console.WriteLine("A file error occurred: {0}", x.Message);
                return null;
            }
        }


        /// <summary>
        /// decrypt encrypted text 'sData' with the Key string "sKey"
        /// </summary>
        public static string DecryptString(string sData, string sKey)
        {
            // Reverses EncryptString by feeding hex pairs byte by byte into a decrypting
            // CryptoStream, then rewinding mStream and reading the plaintext. Because the inner
            // catch takes every exception, invalid hex, a wrong key or bad padding all give null.
            try
            {
                Rijndael aes = Rijndael.Create();

                aes.Key = Encoding.Default.GetBytes(sKey.PadRight(32, '#').Substring(0, 32));
                aes.IV = Encoding.Default.GetBytes(" Contoso Devices");

                using (MemoryStream mStream = new MemoryStream(1024))
                {
                    using (CryptoStream crStream = new CryptoStream(mStream, aes.CreateDecryptor(aes.Key, aes.IV), CryptoStreamMode.Write))
                    {
                        using (StreamReader sr = new StreamReader(mStream))
                        {
                            String rData = null;
                            try
                            {
                                // Two characters are consumed per byte, and an odd trailing
                                // character is ignored, so "A1B" writes only 0xA1.
                                while (sData.Length > 1)
                                {
                                    crStream.WriteByte(Convert.ToByte(sData.Substring(0, 2), 16));
                                    sData = sData.Substring(2);
                                }
                                // Decrypts the last block and checks its padding, which is where a
                                // wrong key usually shows up as an exception.
                                crStream.FlushFinalBlock();
                                // The stream is rewound because the decryptor left its position at
                                // the end.
                                mStream.Position = 0;

                                rData = sr.ReadToEnd();
                            }
                            catch (Exception x)
                            {
                                Console.WriteLine("An error occurred: {0}", x.Message);
                            }
                            return rData;
                        }
                    }
                }
            }
            catch (CryptographicException x)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", x.Message);
                return null;
            }
            catch (UnauthorizedAccessException x)
            {
                Console.WriteLine("A file error occurred: {0}", x.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs sData through a DES transform built from the same padded key text and IV text, and
        /// returns base64 rather than the hex form used by the two methods above.
        /// </summary>
        public static string DecryptString2(string sData, string sKey)
        {
            SymmetricAlgorithm mCSP = new DESCryptoServiceProvider();
            ICryptoTransform ct = mCSP.CreateEncryptor(Encoding.Default.GetBytes(sKey.PadRight(32, '#').Substring(0, 32)), Encoding.Default.GetBytes(" Contoso Devices"));
            byte[] PlainText = System.Text.Encoding.UTF8.GetBytes(sData);

            // Where to put the processed message?
            MemoryStream ms = new MemoryStream();

            // Create the encoder write stream
            CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write);

            // Write the data and make it do the encoding
            cs.Write(PlainText, 0, PlainText.Length);
            cs.FlushFinalBlock();
            cs.Close();

            // Now get the encrypted text
            byte[] EncryptedData = ms.ToArray();

            // Return a base64 encoded string
            return Convert.ToBase64String(EncryptedData);

        }

    }
}
