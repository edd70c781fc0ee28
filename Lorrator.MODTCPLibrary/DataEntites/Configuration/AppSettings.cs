/*
 * Supplies process-wide settings through one shared instance that the static constructor creates.
 * Most properties read one key from ConfigurationManager.AppSettings on their first get, cache the
 * result in a backing field, and let a setter override it. Some properties substitute a default
 * when the key is missing or cannot be parsed. ReadTextFile is a separate step that runs at most
 * once per instance: it parses a Database.txt file beside the executing assembly and, when that
 * file gives complete pairs, overwrites the cached database server and database name and fills the
 * insert and select format strings, which are otherwise null.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lorrator.MODTCPLibrary.DataEntites.Configuration
{
   public class AppSettings
   {
      /// <summary>
      /// The private setter keeps callers from replacing the one instance that the static
      /// constructor assigns.
      /// </summary>
      public static AppSettings Instance { get; private set; }

      /// <summary>
      /// Key names looked up in the application's appSettings section; each lazily read property
      /// below uses one of them.
      /// </summary>
      static string ServerAddressKey = "ServerAddress";
      static string ServerPortKey = "ServerPort";
      static string NetworkDiscoveryPortKey = "NetworkDiscoveryPort";
      static string UpLoadPortKey = "UploadPort";
      static string UpLoadPathKey = "UploadPath";
      static string FolderScanKey = "FolderScan";
      static string EquipmentIPAddressKey = "EquipmentIPAddress";
      static string NetworkInterfaceCardKey = "NetworkInterfaceCard";
      static string RTUTimeoutKey = "RTUTimeout";
      static string DatabaseServerKey = "DatabaseServer";
      static string DatabaseKey = "Database";

      /// <summary>
      /// Fallback for ServerPort when the key is missing or is not a valid ushort.
      /// </summary>
      public const ushort ServerDefaultPort = 10000;

      static AppSettings()
      {
         Instance = new AppSettings();
      }

      string serverAddress;
      public string ServerAddress
      {
         get
         {
            // Null means not yet read. An empty configured value is replaced by loopback, so the
            // lookup happens once unless the setter later assigns null.
            if (serverAddress == null)
            {
               serverAddress = ConfigurationManager.AppSettings.Get(ServerAddressKey);

               if (string.IsNullOrEmpty(serverAddress))
               {
                  serverAddress = "127.0.0.1";
               }
            }
            return serverAddress;
         }
         set
         {
            serverAddress = value;
         }
      }

      /// <summary>
      /// Filled only by ReadTextFile, and only when both the ThirdPartyInsert and ThirdPartyExists
      /// blocks were closed; otherwise it stays null.
      /// </summary>
      string insertFormat; 

      public string InsertFormat
      {
         get
         {
            return insertFormat;
         }
      }

      /// <summary>
      /// Counterpart of insertFormat, taken from the ThirdPartyExists block of Database.txt.
      /// </summary>
      string selectFormat; 

      public string SelectFormat
      {
         get
         {
            return selectFormat;
         }
      }



      /// <summary>
      /// Nullable so that HasValue acts as the read-once flag; a configured value of 0 is still
      /// cached as a real value.
      /// </summary>
      ushort? serverPort;

      public ushort ServerPort
      {
         get
         {
            if (!serverPort.HasValue)
            {
               ushort port;
               
               // TryParse rejects null, non-numeric text and values outside 0-65535; for example
               // "70000" falls back to 10000.
               if( ushort.TryParse(ConfigurationManager.AppSettings.Get(ServerPortKey), out port ) )
               {
                  
                  serverPort = port;
               }
               else
               {
                  serverPort = ServerDefaultPort;
               }
            }

            return serverPort.Value;
         }
         set
         {
            serverPort = value;
         }
      }

      ushort networkDiscoveryPort;
      /// <summary>
      /// A separate flag is needed because the field is a plain ushort, and 0 is a valid port that
      /// cannot mark "unread".
      /// </summary>
      bool networkDiscoveryPortRead = false;
      public ushort NetworkDiscoveryPort
      {
         get
         {
            if (!networkDiscoveryPortRead)
            {
               // The flag is set before parsing, so a failed parse is not retried and the default
               // is cached instead.
               networkDiscoveryPortRead = true;

               ushort port;
               
               if( ushort.TryParse(ConfigurationManager.AppSettings.Get(NetworkDiscoveryPortKey), out port ) )
               {
                  
                  networkDiscoveryPort = port;
               }
               else
               {
                  networkDiscoveryPort = 50005;
               }
            }

            return networkDiscoveryPort;
         }
         set
         {
            networkDiscoveryPortRead = true;
            networkDiscoveryPort = value;
         }
      }

      /// <summary>
      /// Stays null when the key is missing or invalid, so null means no valid upload port was
      /// configured.
      /// </summary>
      ushort? upLoadPort;
      /// <summary>
      /// Needed alongside the nullable field because null is a legitimate cached result here.
      /// </summary>
      bool upLoadPortRead = false;

      public ushort? UpLoadPort
      {
         get
         {
            if (!upLoadPortRead)
            {
               upLoadPortRead = true;

               ushort port;
               
               if( ushort.TryParse(ConfigurationManager.AppSettings.Get(UpLoadPortKey), out port ) )
               {
                  
                  upLoadPort = port;
               }
            }
            return upLoadPort;
         }
         set
         {
            upLoadPortRead = true;
            upLoadPort = value;
         }
      }

      string upLoadPath;
      /// <summary>
      /// Lets a missing key's null result be cached rather than read again on every get.
      /// </summary>
      bool upLoadPathRead = false;

      public string UpLoadPath
      {
         get
         {
            if (!upLoadPathRead)
            {
               upLoadPathRead = true;
               upLoadPath = ConfigurationManager.AppSettings.Get(UpLoadPathKey);
            }
            return upLoadPath;
         }
         set
         {
            upLoadPathRead = true;
            upLoadPath = value;
         }
      }

      string folderScan;
      public string FolderScan
      {
         get
         {
            // Unlike UpLoadPath, a missing key leaves the field null, so each get repeats the
            // lookup until a value is found or set.
            if (folderScan == null)
            {
               folderScan = ConfigurationManager.AppSettings.Get(FolderScanKey);
            }

            return folderScan;
         }
         set
         {
            folderScan = value;
         }
      }

      string equipmentIPAddress;
      public string EquipmentIPAddress
      {
         get
         {
            if (equipmentIPAddress == null)
            {
               equipmentIPAddress = ConfigurationManager.AppSettings.Get(EquipmentIPAddressKey);
            }

            return equipmentIPAddress;
         }
         set
         {
            equipmentIPAddress = value;
         }
      }

      string databaseServer;
      public string DatabaseServer
      {
         get
         {
            // When ReadTextFile has already assigned this field, the configuration key is not
            // consulted.
            if (databaseServer == null)
            {
               databaseServer = ConfigurationManager.AppSettings.Get(DatabaseServerKey);
            }

            return databaseServer;
         }
         set
         {
            databaseServer = value;
         }
      }

      string networkInterfaceCard;
      /// <summary>
      /// There is no setter, so the value can only come from the NetworkInterfaceCard key.
      /// </summary>
      public string NIC
      {
         get
         {
            if (networkInterfaceCard == null)
            {
               networkInterfaceCard = ConfigurationManager.AppSettings.Get(NetworkInterfaceCardKey);
            }

            return networkInterfaceCard;
         }
      }



      /// <summary>
      /// Nullable cache for the RTU timeout; 1000 is used when the RTUTimeout key is missing or is
      /// not an int.
      /// </summary>
      int? rtuTimeout;
      public int RTUReadTimeout
      {
         get
         {
            if (!rtuTimeout.HasValue)
            {
               int rtu;
               // Any int parses, so zero or negative values are cached as given.
               if (int.TryParse(ConfigurationManager.AppSettings.Get(RTUTimeoutKey), out rtu))
               {

                  rtuTimeout = rtu;

               }
               else
               {
                  rtuTimeout = 1000;
               }
            }
            return rtuTimeout.Value;
         }
      }

      string database; 

      public string Database
      {
         get
         {
            // Follows the same first-read rule as DatabaseServer; ReadTextFile can pre-fill it
            // from Database.txt.
            if (database == null)
            {
               database = ConfigurationManager.AppSettings.Get(DatabaseKey);
            }

            return database;
         }
         set
         {
            database = value;
         }
      }
      /// <summary>
      /// Guards ReadTextFile so the file is parsed at most once per instance, even when reading it
      /// fails.
      /// </summary>
      bool readTextFile = true;

      /// <summary>
      /// Calls to this method are compiled only when DEBUG is defined. It appends three
      /// parent-directory steps, so "C:\app\bin" becomes "C:\app\bin\..\..\..".
      /// </summary>
      [System.Diagnostics.Conditional("DEBUG")]
      void RemoveDebugPath(ref string path)
      {
         path = path + "\\..\\..\\..";
      }

      /// <summary>
      /// Reads the file line by line and skips empty lines. Outside a block, Server= and Database=
      /// set values, while ThirdPartyInsert= or ThirdPartyExists= opens a multi-line block that
      /// ends at the next line starting with the same key and '='. Results are stored only after
      /// the whole file is read. Any exception, such as a missing file, is swallowed and leaves the
      /// cached values unchanged.
      /// </summary>
      public void ReadTextFile()
      {
         if (readTextFile)
         {
            try
            {
               // Cleared before any I/O, so a missing or unreadable file is not retried on later
               // calls.
               readTextFile = false;
               // The path is joined with a backslash separator rather than Path.Combine.
               string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Database.txt";

               string[] lines = File.ReadAllLines(fileName);
               string server = null;
               string database = null;
               StringBuilder builder = null;
               string insertFormat = null;
               string selectFormat = null;
               string key = null;// to know when we are at the end nested
               foreach (string line in lines)
               {
                  if (line.Length > 0)
                  {
                     // Only outside a block are '#' lines and unrecognized keys ignored.
                     if (key == null)
                     {
                        if (line.StartsWith("#"))
                        {
                           continue;
                        }

                        // index > 0 requires a non-empty key, so a line starting with '=' is
                        // ignored. The value keeps everything after the first '=' and may itself
                        // contain '='.
                        int index = line.IndexOf('=');

                        if (index > 0)
                        {
                           string type = line.Substring(0, index);
                           string value = line.Substring(index + 1);


                           // The key comparison is case-sensitive and untrimmed; "Server =x"
                           // yields the key "Server " and matches nothing.
                           switch (type)
                           {
                              case "Server":
                                 server = value.Trim();
                                 break;
                              case "Database":
                                 database = value.Trim();
                                 break;
                              case "ThirdPartyInsert":
                              case "ThirdPartyExists":
                                 // Starts a block whose first fragment is the text after '=' on
                                 // the opening line.
                                 builder = new StringBuilder();
                                 builder.Append(value);
                                 key = type;
                                 break;
                           }
                        }
                     }
                     else
                     {
                        // Inside a block, every non-empty line counts as text, including lines
                        // that begin with '#'.
                        int index = line.IndexOf('=');

                        if (index > 0)
                        {
                           string type = line.Substring(0, index);
                           string value = line.Substring(index + 1);
                           // The closing line repeats the block's key, as in "ThirdPartyInsert=";
                           // anything after its '=' is discarded.
                           if (type == key)
                           {
                              switch (key)
                              {
                                 case "ThirdPartyInsert":
                                    insertFormat = builder.ToString();
                                    break;
                                 case "ThirdPartyExists":
                                    selectFormat = builder.ToString();
                                    break;
                              }

                              key = null;
                           }
                           else
                           {
                              // Lines are appended without separators, so "INSERT INTO t" followed
                              // by "VALUES (1)" becomes "INSERT INTO tVALUES (1)".
                              builder.Append(line);
                           }
                        }
                        else
                        {
                           builder.Append(line);
                        }
                     }
                  }
               }

               // Server and database are applied only as a pair; a file giving just one of them
               // leaves both properties to the configuration file.
               if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
               {
                  databaseServer = server;
                  this.database = database;
               }
               // Both formats must come from closed blocks. An unterminated block leaves its local
               // null, and then neither format is stored.
               if (insertFormat != null && selectFormat != null)
               {
                  this.insertFormat = insertFormat;
                  this.selectFormat = selectFormat;
               }
            }
            catch
            { }
         }
      }




   }
}
