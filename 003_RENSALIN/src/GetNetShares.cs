/*
 * Lists the shares a Windows host publishes by calling the native NetShareEnum at info level 1 and
 * copying each record into a managed SHARE_INFO_1. The IPAddress overload builds a UNC name and
 * defers to the string overload. That overload normalises the name, gets all entries in one
 * API-allocated buffer, walks the buffer and frees it. A failure comes back as a single
 * placeholder entry rather than an exception.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RENSALIN
{
    /// <summary>
    /// Provides methods for locating Network Share within a domain.
    /// </summary>
    public class GetNetShares
    {
        #region Structures

        /// <summary>
        /// The sequential layout with Unicode strings matches the native level-1 share record, so
        /// PtrToStructure can read each entry straight from the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;

            public SHARE_INFO_1(string sharename, uint sharetype, string remark)
            {
                shi1_netname = sharename;
                shi1_type = sharetype;
                shi1_remark = remark;
            }
            public override string ToString()
            {
                return shi1_netname;
            }
        }

        #endregion

        #region Constants and Enums

        private enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23)
        }

        /// <summary>
        /// NetScanner depends on 0 meaning a disk share and 1 meaning a print queue. The special
        /// flag is ORed into the type, so a flagged disk share compares as 0x80000000, not 0.
        /// </summary>
        private enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_SPECIAL = 0x80000000
        }

        /// <summary>
        /// Lets the API allocate a buffer large enough for every entry at once, so resume_handle is
        /// passed only once and never looped on.
        /// </summary>
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
        private const int NERR_Success = 0;

        #endregion

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(
[MarshalAs(UnmanagedType.LPWStr)] string hostname,
int level, ref IntPtr bufPtr, uint prefmaxlen, ref int entriesread, ref int totalentries, ref int resume_handle);

        /// <summary>
        /// Provides an array of available Network Shares.
        /// </summary>
        /// <returns>An array containing the Network Shares that were retrieved.</returns>
        public SHARE_INFO_1[] NetShareEnum(IPAddress ip)
        {
            return NetShareEnum(@"\\" + ip);
        }

        /// <summary>
        /// Provides an array of available Network Shares.
        /// </summary>
        /// <returns>An array containing the Network Shares that were retrieved.</returns>
        public SHARE_INFO_1[] NetShareEnum(string hostname)
        {
            // Leading backslashes are stripped and exactly two are added back, so both "server"
            // and "\\\\server" become "\\server".
            hostname = @"\\" + hostname.TrimStart(new char[] { '\\' }); 

            List<SHARE_INFO_1> myEntries = new List<SHARE_INFO_1>();

            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;
            // Used as the stride when stepping from one native record to the next.
            int nStructSize = Marshal.SizeOf(typeof(SHARE_INFO_1));
            IntPtr bufPtr = IntPtr.Zero;

            int ret;
            // On any nonzero status, the method returns one entry named "ERROR=" plus the code,
            // with type 10. NetScanner sorts that type into neither file nor printer shares.
            if ((ret = NetShareEnum(hostname, 1, ref bufPtr, MAX_PREFERRED_LENGTH, ref entriesread, ref totalentries, ref resume_handle)) == NERR_Success)
            {
                IntPtr currentPtr = bufPtr;

                for (int i = 0; i < entriesread; i++)
                {
                    SHARE_INFO_1 shinfo = (SHARE_INFO_1)Marshal.PtrToStructure(currentPtr, typeof(SHARE_INFO_1));
                    myEntries.Add(shinfo);
                    // The address is stepped through Int64 so the arithmetic also holds for 64-bit
                    // pointers.
                    currentPtr = new IntPtr(currentPtr.ToInt64() + nStructSize);
                }

                // Only a successful call has a buffer to free.
                NetApiBufferFree(bufPtr);
            }
            else myEntries.Add(new SHARE_INFO_1("ERROR=" + ret.ToString(),10,string.Empty));

            return myEntries.ToArray();

        }
    }
}
