using System;
using System.Collections.Generic;

namespace RENSALIN
{
    /// <summary>
    /// Einfacher INI-Leser auf Basis von IniClass_Encoded; Gruppen und Einträge ohne Beachtung der
    /// Groß-/Kleinschreibung
    /// </summary>
    public class IniClass
    {
        private IniClass_Encoded ini;

        /// <summary>
        /// Gelesene Datei, leer wenn nichts gelesen wurde
        /// </summary>
        public string Filename = "";

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="file">INI-Datei</param>
        public IniClass(string file)
        {
            try
            {
                ini = new IniClass_Encoded(file);
                Filename = file;
            }
            catch { ini = new IniClass_Encoded(); }
        }

        /// <summary>
        /// Wert eines Eintrags, null wenn es ihn nicht gibt
        /// </summary>
        public string GetIniValue(string section, string key)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> area in ini.Items)
                if (string.Equals(area.Key, section, StringComparison.OrdinalIgnoreCase))
                    foreach (KeyValuePair<string, string> entry in area.Value)
                        if (string.Equals(entry.Key.Trim(), key, StringComparison.OrdinalIgnoreCase))
                            return entry.Value.Trim();
            return null;
        }

        /// <summary>
        /// Wert eines Eintrags als bool (1/0, true/false, yes/no, ja/nein), sonst der Vorgabewert
        /// </summary>
        public bool GetIniBool(string section, string key, bool defaultvalue)
        {
            string value = GetIniValue(section, key);
            if (value == null) return defaultvalue;
            switch (value.ToLower())
            {
                case "1": case "true": case "yes": case "ja": return true;
                case "0": case "false": case "no": case "nein": return false;
            }
            return defaultvalue;
        }

        /// <summary>
        /// Namen aller Gruppen; bleibt null, wenn es keine gibt
        /// </summary>
        public void GetSections(ref string[] sections)
        {
            if (ini.Items.Count > 0) sections = ini.Areas;
        }
    }
}
