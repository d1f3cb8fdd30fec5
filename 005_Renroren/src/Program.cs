/*
	Start of Renroren: loads Renroren.ini and publishes RenrorenRemoting over .NET Remoting on
	this machine, answering from the copier settings and the counter database Renroren.cdb.
*/

using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using RENSALIN;

namespace Renroren
{
	public static class Program
	{
		/// <summary>
		/// Callers reach the object at ipc://Renroren/RenrorenRemoting
		/// </summary>
		public const string PortName = "Renroren";
		public const string ObjectUri = "RenrorenRemoting";

		static void Main()
		{
			string ini = ConfigDir.GetPath("Renroren.ini", "Renroren", System.Reflection.Assembly.GetEntryAssembly().Location);
			if (Host(ini) == null)
			{
				Console.WriteLine("Renroren.ini not found: " + ini);
				return;
			}
			Console.WriteLine("ipc://" + PortName + "/" + ObjectUri + " (" + ini + ")");
			// Marshal only publishes the object and the channel answers calls on its own threads.
			// The main thread just keeps the process alive.
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Loads the copiers, sets the handlers and publishes the object; null when there is no ini.
		/// </summary>
		public static RenrorenRemoting Host(string iniFile)
		{
			Copiers copiers = new Copiers(iniFile);
			// Returns before any channel is registered.
			if (copiers.CopArr == null)
				return null;
			// Plain concatenation, so ConfigDir must end with a path separator.
			string cdb = copiers.ConfigDir + "Renroren.cdb";

			RenrorenRemoting remoting = new RenrorenRemoting();
			remoting.OnGetCopiers = delegate
			{
				StringBuilder sb = new StringBuilder();
				foreach (CopierData c in copiers.CopArr)
					Add(sb, c.No.ToString(), c.Info);
				return "{" + sb + "}";
			};
			remoting.OnGetCopierInfoString = delegate (uint n)
			{
				CopierData c = copiers.CopArr.Find(x => x.No == n);
				// An unknown copier number gives an empty string, not an error.
				if (c == null)
					return "";
				// one DatabaseADO per call: it keeps the last query in a field, and calls come on several threads
				DatabaseADO db = new DatabaseADO() { Server = cdb };
				StringBuilder sb = new StringBuilder();
				Add(sb, "No", c.No.ToString());
				Add(sb, "Info", c.Info);
				Add(sb, "Model", c.Model);
				Add(sb, "Group", c.Group);
				Add(sb, "IP", c.IP.ToString());
				Add(sb, "Pricelist", c.Pricelist);
				// pages per counter type
				foreach (DatabaseADO.CounterTypes t in new[] { DatabaseADO.CounterTypes.Total, DatabaseADO.CounterTypes.Periode, DatabaseADO.CounterTypes.Week, DatabaseADO.CounterTypes.Day })
					Add(sb, t.ToString(), db.GetCounter(c.No, t).TotalPages.ToString());
				return "{" + sb + "}";
			};
			remoting.OnResetCopier = delegate (uint n)
			{
				// The list is checked first, so the cast to int only sees a configured number.
				if (copiers.CopArr.Find(x => x.No == n) == null)
					return "";
				bool ok = new DatabaseADO() { Server = cdb }.ResetCounter((int)n, DatabaseADO.CounterTypes.Periode);
				return "{Reset=\"" + (ok ? "ok" : "failed") + "\"}";
			};

			// A second call in the same process would register a second IPC channel, which
			// remoting refuses.
			ChannelServices.RegisterChannel(new IpcChannel(PortName), false);
			RemotingServices.Marshal(remoting, ObjectUri);
			return remoting;
		}

		static void Add(StringBuilder sb, string key, string val)
		{
			// Nothing is escaped: Add(sb, "No", "3") appends No="3"; and the caller wraps the
			// pairs in braces.
			sb.Append(key).Append("=\"").Append(val).Append("\";");
		}
	}
}
