/*
 * Wraps the Terminal Services API in wtsapi32, ADSI through System.DirectoryServices, and WMI to
 * list the users of sessions, change a local account's password and log a named user off.
 * ListUsers opens a server handle, enumerates the session records, queries each session's user and
 * domain name, frees every buffer it gets, and closes the handle in a finally block.
 * ChangeUserPassword works on the WinNT provider entry of this machine. LogoffUser first collects
 * sessions that run explorer.exe through WMI, then checks their WTS user names and logs off the
 * first session that matches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.Threading;
using System.Management;

namespace RENSALIN
{
    public class WindowsUsers
    {
        /// <summary>
        /// Member order gives each value its integer, 0 to 9. That order must follow the native
        /// connect-state order, because State in WTS_SESSION_INFO is read straight from unmanaged
        /// memory.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// The layout must match one native session record field for field. ListUsers reads
        /// consecutive records with PtrToStructure and steps by Marshal.SizeOf of this struct.
        /// pWinStationName is read as a pointer to an ANSI string.
        /// </summary>
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Each member's position is the code sent to WTSQuerySessionInformation: WTSUserName is 5
        /// and WTSDomainName is 7. Inserting or reordering members changes what is queried.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        [DllImport("wtsapi32.dll")]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// No CharSet is given, so the ANSI entry point is bound. This is why callers read the
        /// returned buffer with PtrToStringAnsi.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer,
            int sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out System.IntPtr ppBuffer,
            out uint pBytesReturned
        );

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

        /// <summary>
        /// Returns a handle that must later be passed to CloseServer. IntPtr.Zero means the server
        /// could not be opened, and ListUsers treats that as failure.
        /// </summary>
        public static IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }

        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        public static String[] ListUsers(String ServerName)
        {
            IntPtr server = IntPtr.Zero;
            List<string> users = new List<string>();

            server = OpenServer(ServerName);
            if (server == IntPtr.Zero)
                return null;

            try
            {

                IntPtr ppSessionInfo = IntPtr.Zero;
                IntPtr buffer = IntPtr.Zero; IntPtr domain = IntPtr.Zero;
                Int32 count = 0;
                // Reserved must be 0 and Version 1. A nonzero result means success, and
                // ppSessionInfo then points to count records laid out back to back. Those records
                // stay allocated until WTSFreeMemory is called.
                Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
                // This is the record stride: record i starts at ppSessionInfo + i * dataSize.
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));


                // The walk steps an IntPtr, so it works in 32- and 64-bit processes.
                IntPtr current = ppSessionInfo;
                uint bytes = 0;
                if (retval != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        // A failed query gives null; each query buffer is freed after reading.
                        bool userOk = WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out buffer, out bytes);
                        bool domainOk = WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domain, out bytes);
                        String userDomain = domainOk ? Marshal.PtrToStringAnsi(domain) : null;
                        String user = userOk ? Marshal.PtrToStringAnsi(buffer) : null;
                        if (domainOk) WTSFreeMemory(domain);
                        if (userOk) WTSFreeMemory(buffer);

                        // Sessions without a logged-on user give an empty name and are left out.
                        // Names made only of whitespace are dropped too.
                        if (user != null && user.Trim().Length > 0)
                        {
                            users.Add("Domain and User: " + String.Join("\\", new string[] { userDomain, user }));
                        }

                    }
                    // The record array is freed once, after every record has been read, and only
                    // when enumeration returned it.
                    WTSFreeMemory(ppSessionInfo);
                }
            }
            finally
            {
                // Runs even if marshalling throws, so the server handle is closed on every path
                // after a successful open.
                CloseServer(server);
            }

            return users.ToArray();
        }

        /// <summary>
        /// Binds to the account on this machine through the WinNT provider, so only local accounts
        /// can be reached. Returns true only when the ChangePassword call and the commit both
        /// complete without an exception.
        /// </summary>
        public static bool ChangeUserPassword(string username, string old_password, string new_password)
        {
            string path = "WinNT://" + Environment.MachineName + "/" + username;
            try
            {
                using (DirectoryEntry en = new DirectoryEntry(path))
                {
                    System.Collections.Generic.List<object> pwdparams = new System.Collections.Generic.List<object>(
                        new object[] { old_password, new_password }
                        );
                    // ChangePassword needs the correct old password; any failure, including a
                    // wrong one, gives false.
                    en.Invoke("ChangePassword", pwdparams.ToArray());
                    en.CommitChanges();
                    en.Close();
                    // A successful change always returns after a one-second pause.
                    Thread.Sleep(1000);
                }
                return true;
            }
            catch
            { return false; }
        }

        /// <summary>
        /// Logs off the first explorer session whose WTS user name equals username exactly. The
        /// comparison is case-sensitive and has no domain part. Other sessions of the same user
        /// stay logged on, and a name that matches no session does nothing.
        /// </summary>
        public static void LogoffUser(string username)
        {
            List<int> sessionIDs = new List<int>();

            string scopePath = Environment.MachineName;

            ManagementScope scope = new ManagementScope(@"\\" + scopePath + @"\root\cimv2");

            SelectQuery sQuery = new SelectQuery("Select Name, SessionId from Win32_Process");

            using (ManagementObjectSearcher procSearcher = new ManagementObjectSearcher(scope, sQuery))
            {
                foreach (ManagementObject procObj in procSearcher.Get())
                {
                    // The process name is compared case-sensitively, so only a name reported
                    // exactly as explorer.exe counts. A session running several explorer processes
                    // is added to the list several times.
                    if (procObj["Name"].ToString() == "explorer.exe")
                    {
                        sessionIDs.Add(Convert.ToInt32(procObj["SessionId"]));
                    }
                }
            }

            IntPtr buffer = IntPtr.Zero;
            // The WTS handle is opened only after the WMI query has finished, and it is closed in
            // the finally block below.
            IntPtr server = WTSOpenServer(Environment.MachineName);
            try
            {
                uint bytes = 0;
                string user_name = string.Empty;


                foreach (int session in sessionIDs)
                {
                    // A failed query is skipped; each buffer is freed after reading.
                    if (!WTSQuerySessionInformation(server, session, WTS_INFO_CLASS.WTSUserName, out buffer, out bytes)) continue;
                    user_name = Marshal.PtrToStringAnsi(buffer);
                    WTSFreeMemory(buffer);
                    // Cleared right after the free, so the finally block frees a buffer only if an
                    // exception came between the query and the free.
                    buffer = IntPtr.Zero;
                    if (string.Equals(user_name, username))
                    {
                        try
                        {
                            // bWait true makes the call wait for the logoff. Its result is ignored
                            // and any exception is swallowed, so the caller gets no signal of
                            // success.
                            WTSLogoffSession(server, session, true);
                        }
                        catch
                        { }
                        // Stops at the first matching session.
                        break;
                    }
                }
            }
            finally
            {
                WTSCloseServer(server);
                if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
            }
        }
    }
}
