using System;
using System.IO;

namespace RENSALIN {
  /// <summary>
  /// Resolves a config file path by checking beside the exe, then the RENSALIN folder under common
  /// app data, then common app data directly; the first existing file wins.
  /// </summary>
  public static class ConfigDir { 
    public static string GetPath ( string ConfigFileName, string AppName, string ExePath ) {
      string CommonAppDir = Environment.GetFolderPath ( Environment.SpecialFolder.CommonApplicationData );
      if (ConfigFileName != null && ConfigFileName.Length > 0) {
        // Only the file name part is kept, so any directory in the argument is ignored. With a
        // null or empty name the fallback path ends at the AppName folder.
        ConfigFileName = @"\" + Path.GetFileName(ConfigFileName);
        //1. Check if ConfigFile exists side-by-side the Exe-File
        string ConfigPath = Path.GetDirectoryName ( ExePath ) + ConfigFileName;
        if (File.Exists(ConfigPath)) return ConfigPath;
        //2. Check if ConfigFile exists in the company folder of the common application data
        ConfigPath = CommonAppDir + @"\" + "RENSALIN" + @"\" + AppName + ConfigFileName;
        if (File.Exists(ConfigPath)) return ConfigPath;
        //3. Check if ConfigFile exists directly in the common application data
        ConfigPath = CommonAppDir + @"\" + AppName + ConfigFileName;
        if (File.Exists(ConfigPath)) return ConfigPath;
      }
      //Return the default path in the company folder of the common application data
      return CommonAppDir + @"\" + "RENSALIN" + @"\" + AppName + ConfigFileName;
    }
  }
}
