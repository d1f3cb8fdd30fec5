/*
 * Reads and writes INI-style files as a two-level dictionary of sections and key/value pairs,
 * optionally in an AES-encrypted two-line form. ReadFile fills Items from an embedded resource or
 * a disk file. When the first of exactly two lines is the "IniTypeAES1" marker, it decrypts the
 * second line, and it follows $INCLUDE lines recursively into the same Items. The indexers,
 * FindAreas, AddArea and AddKeyValue work on Items. Write turns Items back into lines, escaping
 * CR, LF and tab, and encrypts them when Encoded is set. EncryptString and DecryptString convert
 * between text and an uppercase hex string with Rijndael, a key built from the given string and a
 * fixed IV.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;

namespace RENSALIN
{
    /// <summary>
    /// Klasse für INI-Datei Zugriff mit Verschlüsselung
    /// </summary>
    public class IniClass_Encoded
    {
        /// <summary>
        /// Controls only Write. Reading an encrypted file does not set it, so such a file is
        /// written back in plain text unless Encoded is set.
        /// </summary>
        public bool Encoded = false;
        /// <summary>
        /// ctor
        /// </summary>
        public IniClass_Encoded() { }
        /// <summary>
        /// ctor
        /// </summary>
        public IniClass_Encoded(bool encoded) { Encoded = encoded; }
        /// <summary>
        /// ctor
        /// </summary>
        public IniClass_Encoded(string filename) { ReadFile(filename); }
        /// <summary>
        /// Target of the parameterless Write; only the first ReadFile call sets it.
        /// </summary>
        private string _filename;

        private void ReadFile(string filename)
        {
            // Keys before any section header go to "Global". Area is local, so every included file
            // starts again at "Global".
            string Area="Global";
            Stream stream;
            string[] lines;
            switch (true)
            {
                default:
                    break;
                case true:
                    try
                    {
                        // Only the outermost file becomes the write target; files pulled in
                        // through $INCLUDE do not replace it.
                        if (_filename == null) _filename = filename;
                        // An embedded resource of that name takes priority; the name is read from
                        // disk only when GetEmbeddedStream returns null.
                        stream = Tools.GetEmbeddedStream(filename);
                        if (stream == null) lines = File.ReadAllLines(filename);
                        else
                        using (StreamReader reader=new StreamReader(stream))
                        {
                            List<string> lines_list=new List<string>();
                            string line;
                            while ((line = reader.ReadLine()) != null) lines_list.Add(line);
                            lines = lines_list.ToArray();
                        }
                    }
                    catch { throw new Exception("Ini file '" + filename + "' not found!"); }
                    // The encrypted form is the marker line plus one hex line. The decrypted text
                    // is split on CR and LF with empty lines dropped and then parsed like a plain
                    // file.
                    if (lines.Length == 2 && lines[0].Equals("IniTypeAES1"))
                        lines = DecryptString(lines[1], "IniTypeAES-Key").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    try
                    {
                        foreach (string l in lines)
                        {
                            // Undoes the escaping done by Write, turning a backslash followed by r
                            // into a real CR and likewise for n and t, before the line is trimmed.
                            string s = l.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t").Trim();
                            if (s.Length == 0) continue;
                            // Lines starting with $ are directives; any directive other than
                            // $INCLUDE is ignored.
                            if (s[0] == '$')
                            {
                                if (s.StartsWith("$INCLUDE ", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Substring(8) keeps the space after the word, and the
                                    // whitespace trim removes it. The name ends at the first '#'
                                    // or space, so "$INCLUDE extra.ini # note" reads extra.ini
                                    // into the same Items.
                                    s = s.Substring(8).TrimStart(new char[] { }).Split(new char[] { '#', ' ' })[0];
                                    ReadFile(s);
                                }
                            }
                            else if (s[0] == '[')
                            {
                                // A header without a closing bracket is skipped, and text after
                                // ']' is dropped, so "[Main] x" names the section "Main".
                                int pos = s.IndexOf(']');
                                if (pos < 0) continue;
                                s = s.Substring(0, pos + 1).Trim(new char[] { '[', ']', ' ' });
                                if (s.Length == 0) continue;
                                // Dictionary.Add throws on a section name seen before, including
                                // one seen in another included file, and that exception ends the
                                // read.
                                Items.Add(s, new Dictionary<string, string>());
                                Area = s.Clone() as string;
                            }
                            else if (char.IsLetterOrDigit(s[0]))
                            {
                                // Only lines starting with a letter or digit get here, so lines
                                // beginning with ';', '#' or other symbols are skipped. An entry
                                // before any header creates "Global" while Items is still empty.
                                if (Items.Count == 0) Items.Add("Global", new Dictionary<string, string>());
                                // Splits at the first '=' only and does not trim around it:
                                // "a=b=c" gives key "a" and value "b=c", "Key = v" gives "Key "
                                // and " v", and "flag" gives an empty value.
                                string[] temp = s.Split(new char[] { '=' }, 2);
                                // A key repeated within one section makes Add throw and ends the
                                // read.
                                Items[Area].Add(temp[0], temp.Length > 1 ? temp[1] : "");
                            }
                        }
                    }
                    catch (Exception ex) { throw new Exception(ex.Message); }
                    break;
            }
        }

        /// <summary>
        /// Indexer der Gruppen
        /// </summary>
        /// <param name="areaname">Gruppenname</param>
        /// <returns>Gruppe</returns>
        public Dictionary<string, string> this[string areaname]
        {
            get
            {
                // A missing section returns null instead of throwing.
                try { return Items[areaname]; }
                catch { return null; }
            }
        }

        /// <summary>
        /// Indexer des Werts
        /// </summary>
        /// <param name="areaname">Gruppe</param>
        /// <param name="keyname">Name des Eintrags</param>
        /// <returns>Wert des Eintrags</returns>
        public string this[string areaname, string keyname]
        {
            get
            {
                // Returns null when either the section or the key is missing.
                try { return Items[areaname][keyname]; }
                catch { return null; }
            }
            set
            {
                // Adds or replaces the key when the section exists; a missing section is silently
                // ignored, whereas AddKeyValue creates it.
                try { Items[areaname][keyname] = value; }
                catch { }
            }
        }

        /// <summary>
        /// Liste aller Gruppen
        /// </summary>
        public string[] Areas
        {
            get
            {
                // Section names in the dictionary's enumeration order.
                string[] a = new string[Items.Keys.Count];
                int i = 0;
                foreach (KeyValuePair<string, Dictionary<string, string>> d in Items) a[i++] = d.Key;
                return a;
            }
        }

        /// <summary>
        /// Key und Untereinträge
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Items = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Sucht alle Gruppen mit bestimmten Eintrag/Wert
        /// </summary>
        /// <param name="keyname">Eintrag</param>
        /// <param name="value">Wert des Eintrag</param>
        /// <returns>Alle gefundenen Gruppen</returns>
        public string[] FindAreas(string keyname, string value)
        {
            List<string> l = new List<string>();
            // Uses the two-name indexer, so a missing key reads as null, and a null value matches
            // every section lacking that key.
            foreach (string s in Items.Keys)
                if (string.Equals(this[s, keyname], value)) l.Add(s);
            return l.ToArray();
        }

        /// <summary>
        /// Schreibt die Datei
        /// </summary>
        /// <returns>Erfolg</returns>
        public bool Write()
        {
            // Needs a file name from an earlier ReadFile; a missing or blank name throws.
            if (_filename == null || _filename.Trim().Length == 0) throw new Exception("No filename");
            return Write(_filename);
        }

        /// <summary>
        /// Schreibt die ini Datei
        /// </summary>
        /// <param name="filename">Dateiname</param>
        /// <returns>Erfolg</returns>
        public bool Write(string filename)
        {
            // Comments, blank lines and $INCLUDE directives are not kept. Entries read from
            // included files are written into this one file, and keys that came before any header
            // appear under an explicit [Global] header.
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, string>> s in Items)
            {
                lines.Add("[" + s.Key + "]");
                foreach (KeyValuePair<string, string> t in s.Value)
                {
                    // Null values are written as empty, and CR, LF and tab become backslash
                    // sequences so each value stays on one line; keys are written unchanged.
                    lines.Add(t.Key + "=" + (t.Value ?? "").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"));
                }
            }
            
            // The whole text is joined with CRLF and encrypted into the two-line marker form that
            // ReadFile recognises.
            if (Encoded)
            {
                string[] e = new string[] { "IniTypeAES1", EncryptString(string.Join("\r\n", lines.ToArray()), "IniTypeAES-Key") };
                lines.Clear();
                lines.Add(e[0]);
                lines.Add(e[1]);
            }
            File.WriteAllLines(filename, lines.ToArray());
            // Write errors surface as exceptions from File.WriteAllLines; a normal return is
            // always true.
            return true;
        }
        /// <summary>
        /// Prüft ob eine Gruppe existiert
        /// </summary>
        /// <param name="areaname">Gruppenname</param>
        /// <returns>Erfolg</returns>
        public bool Exists(string areaname) { return Items.ContainsKey(areaname); }
        /// <summary>
        /// Fügt eine Gruppe dazu, falls sie nicht existiert
        /// </summary>
        /// <param name="areaname">Gruppenname</param>
        public void AddArea(string areaname)
        {
            // Existing sections and their entries are left untouched.
            if (!Exists(areaname)) Items.Add(areaname, new Dictionary<string, string>());
        }
        /// <summary>
        /// Fügt einen neuen Key/Value dazu
        /// </summary>
        /// <param name="areaname">Gruppenname</param>
        /// <param name="keyname">Eintragname</param>
        /// <param name="value">Wert</param>
        public void AddKeyValue(string areaname, string keyname, string value)
        {
            // Creates the section if needed, then inserts or overwrites the key, so unlike the
            // indexer setter it does not drop the value.
            AddArea(areaname);
            if (Items[areaname].ContainsKey(keyname)) Items[areaname][keyname] = value;
            else Items[areaname].Add(keyname, value);
        }

        /// <summary>
        /// Verschlüsselt eine Zeichenkette
        /// </summary>
        /// <param name="Data">Zu verschlüsselnde Zeichenkette</param>
        /// <param name="sKey">Schlüssel</param>
        /// <returns>verschlüsselte Daten</returns>
        public static string EncryptString(string Data, string sKey)
        {
            string retVal = null;
            try
            {

                MemoryStream msEncrypt1 = null;

                Rijndael AesEncrypt = Rijndael.Create();

                // The key string is padded with '#' or cut to exactly 32 characters, giving 32 key
                // bytes for single-byte characters. The IV is a fixed 16-character string, so
                // equal input always gives equal output.
                AesEncrypt.Key = Encoding.Default.GetBytes(sKey.PadRight(32, '#').Substring(0, 32));
                AesEncrypt.IV = Encoding.Default.GetBytes(" IV-Placeholder ");
                msEncrypt1 = new MemoryStream(1024);
                CryptoStream CStream1 = new CryptoStream(msEncrypt1, AesEncrypt.CreateEncryptor(AesEncrypt.Key, AesEncrypt.IV), CryptoStreamMode.Write);
                // The StreamWriter encodes the text into the CryptoStream, which writes the
                // encrypted bytes into msEncrypt1.
                StreamWriter SWriter = new StreamWriter(CStream1);

                try
                {

                    SWriter.Write(Data);
                    // Flush pushes buffered text into the CryptoStream, and FlushFinalBlock writes
                    // the padded last block; without either, the end of the ciphertext would be
                    // missing.
                    SWriter.Flush();
                    CStream1.FlushFinalBlock();
                    msEncrypt1.Position = 0;

                    // Each ciphertext byte becomes two uppercase hex digits, so the result is
                    // twice as long as the ciphertext. retVal starts as null, and the first append
                    // turns it into a string.
                    while (msEncrypt1.Position < msEncrypt1.Length)
                        retVal += msEncrypt1.ReadByte().ToString("X2");

                }
                catch (Exception ex1)
                {
                    // Errors are printed to the console instead of thrown; retVal then holds only
                    // what was built before the error.
                    Console.WriteLine("An error occurred: {0}",
                                       ex1.Message);
                }
                finally
                {

                    SWriter.Close();
                    CStream1.Close();
                    msEncrypt1.Close();

                }

                return retVal;

            }
            catch (System.Security.Cryptography.CryptographicException cex)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", cex.Message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("A file error occurred: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Entschlüsselt eine Zeichenkette
        /// </summary>
        /// <param name="sData">Mit AES (Rijndael) verschlüsselte Zeichenkette</param>
        /// <param name="sKey">Schlüssel</param>
        /// <returns>entschlüsselte Daten</returns>
        public static string DecryptString(string sData, string sKey)
        {
            string retVal;
            try
            {
                Rijndael AesDecrypt = Rijndael.Create();
                // Key and IV are built exactly as in EncryptString, which the hex text needs in
                // order to decrypt.
                AesDecrypt.Key = Encoding.Default.GetBytes(sKey.PadRight(32, '#').Substring(0, 32));
                AesDecrypt.IV = Encoding.Default.GetBytes(" IV-Placeholder ");
                MemoryStream msDecrypt = new MemoryStream(1024);
                CryptoStream CStream = new CryptoStream(msDecrypt, AesDecrypt.CreateDecryptor(AesDecrypt.Key, AesDecrypt.IV), CryptoStreamMode.Write);
                // Reads msDecrypt, into which the CryptoStream writes the decrypted bytes.
                StreamReader SReader = new StreamReader(msDecrypt);

                retVal = null;

                try
                {
                    // Consumes the hex string two digits at a time, so "4A7F" writes 0x4A and then
                    // 0x7F. A single trailing digit is ignored, and a non-hex pair throws into the
                    // catch below.
                    while (sData.Length > 1)
                    {
                        CStream.WriteByte(Convert.ToByte(sData.Substring(0, 2), 16));
                        sData = sData.Substring(2);
                    }
                    // FlushFinalBlock checks and strips the padding. A wrong key or damaged text
                    // fails here and ends in the catch below with retVal still null.
                    CStream.FlushFinalBlock();
                    // Rewinds so the reader starts at the first decrypted byte.
                    msDecrypt.Position = 0;
                    retVal = SReader.ReadToEnd();


                }
                catch (Exception ex1)
                {
                    // Any failure is printed and yields null, so callers get null rather than an
                    // exception.
                    Console.WriteLine("An error occurred: {0}",
                                       ex1.Message);
                }
                finally
                {
                    SReader.Close();
                    CStream.Close();
                    msDecrypt.Close();

                }

                return retVal;
            }
            catch (System.Security.Cryptography.CryptographicException cex)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", cex.Message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("A file error occurred: {0}", ex.Message);
                return null;
            }
        }
    }
}
