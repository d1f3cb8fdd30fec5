/*
 * Sends a message through the Simple MAPI MAPISendMail entry point in MAPI32.DLL, with the mail
 * client's own dialog shown before sending. SendMail is the public entry point: it runs _SendMail
 * and, if an exception escapes, retries it once after a half-second pause. _SendMail marshals the
 * recipient and attachment arrays into unmanaged blocks laid out as MapiRecipDesc and MapiFileDesc
 * entries and links them from a MapiMessage. It then calls the native function, destroys the
 * marshalled entries and frees both blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace RENSALIN
{
	public class MapiMail
	{
		#region Messaging Errorcodes
		/// <summary>
		/// Simple MAPI return codes; some values carry two names, such as 3 for both login and
		/// logon failure.
		/// </summary>
		private const int SUCCESS_SUCCESS=0;
		private const int MAPI_USER_ABORT=1;
		private const int MAPI_E_USER_ABORT=1;
		private const int MAPI_E_FAILURE=2;
		private const int MAPI_E_LOGIN_FAILURE=3;
		private const int MAPI_E_LOGON_FAILURE=3;
		private const int MAPI_E_DISK_FULL=4;
		private const int MAPI_E_INSUFFICIENT_MEMORY=5;
		private const int MAPI_E_BLK_TOO_SMALL=6;
		private const int MAPI_E_TOO_MANY_SESSIONS=8;
		private const int MAPI_E_TOO_MANY_FILES=9;
		private const int MAPI_E_TOO_MANY_RECIPIENTS=10;
		private const int MAPI_E_ATTACHMENT_NOT_FOUND=11;
		private const int MAPI_E_ATTACHMENT_OPEN_FAILURE=12;
		private const int MAPI_E_ATTACHMENT_WRITE_FAILURE=13;
		private const int MAPI_E_UNKNOWN_RECIPIENT=14;
		private const int MAPI_E_BAD_RECIPTYPE=15;
		private const int MAPI_E_NO_MESSAGES=16;
		private const int MAPI_E_INVALID_MESSAGE=17;
		private const int MAPI_E_TEXT_TOO_LARGE=18;
		private const int MAPI_E_INVALID_SESSION=19;
		private const int MAPI_E_TYPE_NOT_SUPPORTED=20;
		private const int MAPI_E_AMBIGUOUS_RECIPIENT=21;
		private const int MAPI_E_AMBIG_RECIP=21;
		private const int MAPI_E_MESSAGE_IN_USE=22;
		private const int MAPI_E_NETWORK_FAILURE=23;
		private const int MAPI_E_INVALID_EDITFIELDS=24;
		private const int MAPI_E_INVALID_RECIPS=25;
		private const int MAPI_E_NOT_SUPPORTED=26;
		#endregion

		#region MAPI Constants
		/// <summary>
		/// Recipient classes and flag bits share values across different calls, e.g. 0x1 is
		/// MAPI_LOGON_UI, MAPI_LOGOFF_SHARED, MAPI_OLE and MAPI_UNREAD, so each bit only means
		/// something for the parameter it is passed in.
		/// </summary>
		private const int MAPI_ORIG=0;
		private const int MAPI_TO=1;
		private const int MAPI_CC=2;
		private const int MAPI_BCC=3;
		private const int MAPI_LOGON_UI=0x00000001;
		private const int MAPI_NEW_SESSION=0x00000002;
		private const int MAPI_FORCE_DOWNLOAD=0x00001000;
		private const int MAPI_LOGOFF_SHARED=0x00000001;
		private const int MAPI_LOGOFF_UI=0x00000002;
		private const int MAPI_DIALOG=0x00000008;
		private const int MAPI_UNREAD_ONLY=0x00000020;
		private const int MAPI_GUARANTEE_FIFO=0x00000100;
		private const int MAPI_ENVELOPE_ONLY=0x00000040;
		private const int MAPI_PEEK=0x00000080;
		private const int MAPI_BODY_AS_FILE=0x00000200;
		private const int MAPI_SUPPRESS_ATTACH=0x00000800;
		private const int MAPI_AB_NOMODIFY=0x00000400;
		private const int MAPI_OLE=0x00000001;
		private const int MAPI_OLE_STATIC=0x00000002;
        private const int MAPI_UNREAD = 0x00000001;
        private const int MAPI_RECEIPT_REQUESTED = 0x00000002;
        private const int MAPI_SENT = 0x00000004;
        #endregion

		#region API Declarations
		/// <summary>
		/// Field order and types must match the native Simple MAPI message structure, since this
		/// class is marshalled by sequential layout and passed to MAPISendMail by reference; recips
		/// and files point to the unmanaged arrays built in _SendMail.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class MapiMessage
		{
			public int reserved=0;
			public String subject=null;
			public String noteText=null;
			public String messageType=null;
			public string dateReceived=null;
			public String conversationID=null;
			public int flags=0;
			public IntPtr originator=new IntPtr();
			public int recipCount= 0;
			public IntPtr recips= new IntPtr();
			public int fileCount= 0;
			public IntPtr files= new IntPtr();
		} 

		/// <summary>
		/// One entry of the unmanaged recipient array; only address and recipClass are filled in,
		/// and with eIDSize and entryID left at zero no entry identifier is supplied.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class MapiRecipDesc
		{
			public int  reserved=0;	
			public int recipClass=0;
			public String name=null;
			public String address=null;
			public int eIDSize=0;
			public IntPtr entryID=IntPtr.Zero; 
		}  
	
        /// <summary>
        /// One entry of the unmanaged attachment array; path is the full file path and name the
        /// bare file name taken from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
		private class MapiFileDesc
		{
			public int reserved=0;
			public int flags=0;
			public int position=0;
			public String path=null;
			public String name=null;
			public IntPtr type=IntPtr.Zero; 
		}

		[DllImport("MAPI32.DLL")]
		private extern static int MAPISendMail(IntPtr sess, IntPtr hwnd, MapiMessage message, int flg, int rsv);
		#endregion

		/// <summary>
		/// Always returns 0, whether sending succeeded, failed or was cancelled, and failures reach
		/// the user only as a message box. Only exceptions trigger the retry, because _SendMail
		/// reports native error codes without throwing.
		/// </summary>
		public static int SendMail(string[] to, string[] cc, string[] bcc, string subj, string message, string[] files)
		// Attachment is optional, take by default null
		{

            try
            {
                _SendMail(to, cc, bcc, subj, message, files);
            }
            catch
            {
                // Waits 500 ms before the single retry; a second exception is caught and shown to
                // the user rather than rethrown.
                System.Threading.Thread.Sleep(500);
                try
                {
                    _SendMail(to, cc, bcc, subj, message, files);
                }
                catch (Exception)
                {
                    System.Windows.Forms.MessageBox.Show(@"Fehler beim Versenden der eMail");
                }
            }
            return 0;
        }

        private static int _SendMail(string[] to, string[] cc, string[] bcc, string subj, string message, string[] files)
		// Attachment is optional, take by default null
		{
			MapiMessage msg=new MapiMessage();
			MapiRecipDesc rep=new MapiRecipDesc();
			MapiFileDesc file=new MapiFileDesc();

            // Null arguments become empty arrays or strings, so the counts and loops below work
            // with any mix of missing recipients, body or attachments.
            if (to == null) to = new string[0];
            if (cc == null) cc = new string[0];
            if (bcc == null) bcc = new string[0];
            if (subj == null) subj = "";
            if (message == null) message = "";
            if (files == null) files = new string[0];

			int size=Marshal.SizeOf(typeof(MapiRecipDesc));
			int count = to.Length + cc.Length + bcc.Length;
			// One contiguous block holds all recipients back to back, each size bytes; e.g. two To
			// addresses and one Cc address take 3 × size bytes.
			IntPtr recipIntPtr=Marshal.AllocHGlobal(size*count);
			IntPtr fileIntPtr=IntPtr.Zero;
			try {
			// ptr walks the block, and recipients are written in To, Cc, Bcc order, each tagged
			// with its class. The same rep object can be reused because StructureToPtr copies its
			// current fields into unmanaged memory.
			IntPtr ptr=recipIntPtr;

			foreach (string t in to)
			{
				rep.address=t;
				rep.recipClass=MAPI_TO;
				// false tells StructureToPtr not to release anything already at ptr, which matters
				// because freshly allocated memory holds no valid structure yet.
				Marshal.StructureToPtr(rep,ptr,false);
				ptr+=size;
			}

			foreach (string c in cc)
			{
				rep.address=c;
				rep.recipClass=MAPI_CC;
				Marshal.StructureToPtr(rep,ptr,false);
				ptr+=size;
			}

			foreach (string b in bcc)
			{
				rep.address=b;
				rep.recipClass=MAPI_BCC;
				Marshal.StructureToPtr(rep,ptr,false);
				ptr+=size;
			}

            msg.recips = recipIntPtr;
			msg.recipCount=count;

			msg.subject=subj;
			msg.noteText=message;

            size = Marshal.SizeOf(typeof(MapiFileDesc));
            count = files.Length;

            
			fileIntPtr = Marshal.AllocHGlobal(size*count);
			ptr=fileIntPtr;

			foreach (string f in files)
			{
				file.path=f;
                file.name = System.IO.Path.GetFileName(f);
				// -1 gives the attachment no fixed position in the body text.
				file.position=-1;
				Marshal.StructureToPtr(file,ptr,false);
				ptr+=size;
			}
			// With no attachments the message gets a null file pointer instead of the zero-length
			// block.
			msg.files=(count==0?IntPtr.Zero:fileIntPtr);
			msg.fileCount=count;

			// ASSUMING SIMPLE MAPI ERRORS ARE ONLY CRITICAL
            int error = MAPISendMail(new IntPtr(0), new IntPtr(0), msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            // User abort counts as success here, so cancelling the client's compose dialog
            // (requested by MAPI_DIALOG, with MAPI_LOGON_UI allowing a logon prompt) shows no
            // error.
            if (error != SUCCESS_SUCCESS && error != MAPI_E_USER_ABORT)
				
				System.Windows.Forms.MessageBox.Show(@"Fehler beim Versenden der eMail");

			// DestroyStructure releases the unmanaged strings that StructureToPtr allocated for
			// each entry and must run before the blocks themselves are freed. By the second loop,
			// count and size already refer to the attachment array.
			for (int i = 0; i < msg.recipCount; i++) Marshal.DestroyStructure(recipIntPtr + i * Marshal.SizeOf(typeof(MapiRecipDesc)), typeof(MapiRecipDesc));
			for (int i = 0; i < count; i++) Marshal.DestroyStructure(fileIntPtr + i * size, typeof(MapiFileDesc));
			} finally {
			// The finally block frees both blocks even when marshalling or the native call throws.
			Marshal.FreeHGlobal(recipIntPtr);
			Marshal.FreeHGlobal(fileIntPtr);
			}

            msg = null;
            rep = null;
            file = null;
            return 0;
		}
	}
}
