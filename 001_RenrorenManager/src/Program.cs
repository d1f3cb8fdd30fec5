using System;
using System.Collections.Generic;
using System.Net;

namespace Renroren_Manager
{
    static class Program
    {
        /// <summary>
        /// RenrorenManager.exe IP get|next OID...: fragt den Kopierer nach den OIDs (Get oder GetNext)
        /// und gibt aus, was zurückkommt
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "get" && args[1] != "next"))
            {
                Console.WriteLine("RenrorenManager.exe IP get|next OID...");
                return 1;
            }
            Dictionary<string, string> oids = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++) oids[args[i]] = null;

            new SNMP_Communication().RequestOIDs(IPAddress.Parse(args[0]), oids, args[1] == "next");

            if (oids.Count == 0) Console.WriteLine("keine Antwort");
            foreach (KeyValuePair<string, string> kvp in oids)
                Console.WriteLine(kvp.Key + " = " + (kvp.Value ?? "(keine Antwort)"));
            return 0;
        }
    }
}
