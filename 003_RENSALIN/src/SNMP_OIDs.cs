/*
 * Collects dotted OID strings for device, printer and interface data and maps them to small
 * numbers. IndexOf gives the number that SNMPMessage.RequestOID sends as request id when the
 * caller gives none. The ID_ constants name three of those numbers plus two others.
 */
namespace RENSALIN
{
    public static class SNMP_OIDs
    {
        public const string OID_hrDeviceStatus = "1.3.6.1.2.1.25.3.2.1.5";

        public const string OID_hrPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1";

        public const string OID_hrPrinterDetectedErrorState = "1.3.6.1.2.1.25.3.5.1.2";

        public const string OID_prtMarkerLifeCount = "1.3.6.1.2.1.43.10.2.1.4";

        public const string OID_prtGeneralPrinterName = "1.3.6.1.2.1.43.5.1.1.16";

        public const string OID_sysDescr = "1.3.6.1.2.1.1.1";

        public const string OID_hrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3";

        public const string OID_prtGeneralSerialNumber = "1.3.6.1.2.1.43.5.1.1.17";

        public const string OID_ifNumber = "1.3.6.1.2.1.2.1";
        public const string OID_ifType = "1.3.6.1.2.1.2.2.1.3";
        public const string OID_ifPhysAddress = "1.3.6.1.2.1.2.2.1.6";

        public const string OID_prtMarkerSuppliesDescription = "1.3.6.1.2.1.43.11.1.1.6";
        public const string OID_prtMarkerSuppliesMaxCapacity = "1.3.6.1.2.1.43.11.1.1.8";
        public const string OID_prtMarkerSuppliesLevel = "1.3.6.1.2.1.43.11.1.1.9";
        public const string OID_prtMarkerColorantValue = "1.3.6.1.2.1.43.12.1.1.4";

        public const string OID_prtInputType = "1.3.6.1.2.1.43.8.2.1.2";
        public const string OID_prtInputMaxCapacity = "1.3.6.1.2.1.43.8.2.1.9";
        public const string OID_prtInputCurrentLevel = "1.3.6.1.2.1.43.8.2.1.10";
        public const string OID_prtInputMediaName = "1.3.6.1.2.1.43.8.2.1.12";
        public const string OID_prtInputDimUnit = "1.3.6.1.2.1.43.8.2.1.3";
        public const string OID_prtInputMediaDimFeedDirDeclared = "1.3.6.1.2.1.43.8.2.1.4";
        public const string OID_prtInputMediaDimXFeedDirDeclared = "1.3.6.1.2.1.43.8.2.1.5";

        public const string OID_prtCoverDescription = "1.3.6.1.2.1.43.6.1.1.2";
        public const string OID_prtCoverState = "1.3.6.1.2.1.43.6.1.1.3";

        /// <summary>
        /// Matches whole strings exactly, so an OID with an instance suffix, such as
        /// "1.3.6.1.2.1.1.1.0", returns -1. The 21 mapped OIDs get consecutive numbers from 21 to
        /// 41. The three device and printer status OIDs at the top are not mapped and also return
        /// -1.
        /// </summary>
        public static int IndexOf(string oid)
        {
            switch (oid)
            {
                case OID_prtMarkerLifeCount: return ID_General;
                case OID_prtGeneralPrinterName: return 22;
                case OID_sysDescr: return 23;
                case OID_hrDeviceDescr: return 24;
                case OID_prtGeneralSerialNumber: return 25;
                case OID_ifNumber: return 26;
                case OID_ifType: return 27;
                case OID_ifPhysAddress: return 28;
                case OID_prtMarkerSuppliesDescription: return 29;
                case OID_prtMarkerSuppliesMaxCapacity: return 30;
                case OID_prtMarkerSuppliesLevel: return ID_Counter;
                case OID_prtMarkerColorantValue: return 32;
                case OID_prtInputType: return 33;
                case OID_prtInputMaxCapacity: return 34;
                case OID_prtInputCurrentLevel: return 35;
                case OID_prtInputMediaName: return 36;
                case OID_prtInputDimUnit: return 37;
                case OID_prtInputMediaDimFeedDirDeclared: return 38;
                case OID_prtInputMediaDimXFeedDirDeclared: return 39;
                case OID_prtCoverDescription: return 40;
                case OID_prtCoverState: return ID_Toner;
            }
            return -1;
        }

        /// <summary>
        /// ID_General, ID_Counter and ID_Toner equal the numbers IndexOf returns for
        /// prtMarkerLifeCount, prtMarkerSuppliesLevel and prtCoverState. IndexOf never returns
        /// ID_Paper or ID_Cover.
        /// </summary>
        public const int ID_General = 21;
        public const int ID_Counter = 31;
        public const int ID_Toner = 41;
        public const int ID_Paper = 51;
        public const int ID_Cover = 61;
    }
}
