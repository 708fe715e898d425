/*
 * Holds the checked command-line settings for a scanner firmware or config update, filled in by
 * the CommandLine parser through the Option attributes. Most setters check their value as it is
 * assigned and throw an Exception on bad input, so parsing fails early. Some of these checks look
 * up serial ports or OPOS scanner names in the local machine registry. The backing fields carry
 * the defaults used when an option is absent. The help helpers join the parser's usage text with
 * the short model name list and the registered scanner names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommandLine;
using CommandLine.Text;
using System.Reflection;
using System.IO.Ports;

namespace ELDEVIK {
    /// <summary>
    /// Contains the controller options, uses CommandLine Argument Parser Library.
    /// </summary>
    public class Options {
        [Option('O', HelpText = "List Options.")]
        public bool ListOptions { get; set; }
        /// <summary>
        /// Defaults to 60 seconds. The setter rejects anything under 10, so -v 5 throws while -v 10
        /// is kept.
        /// </summary>
        private int _TimeoutDelay = 60;
        [Option('v', "timeout",  Default = 60, HelpText = "Set Timeout Delay after update completes. In Seconds: Minimum 10, Default 60.")]
        public int TimeoutDelay {
            set {
                if(value >= 10) {
                    _TimeoutDelay = value;
                } else {
                    throw new Exception("Timeout Delay must be at least 10s: " + value.ToString());
                }
            }
            get {
                return _TimeoutDelay;
            }
        }
        private bool _LeaveEnabled = false;
        [Option('E', "Enabled", Required = false, HelpText = "Leave the scanner in the Enabled state after firmware update. [Default = false]")]
        public bool LeaveEnabled {
            get { return _LeaveEnabled; }
            set { _LeaveEnabled = value; }
        }
        /// <summary>
        /// Starts at Int32.MaxValue, so when -e is not given, any reported EC level that parses as
        /// a number below that limit passes UpdateController's EC check. With -e 124, a reported
        /// level of 123 lets the update continue, while 124 or 125 stops it.
        /// </summary>
        private int _ECLevel = Int32.MaxValue;
        [Option('e', "EC", Required = false, HelpText = "Checks the scanners EC Level before starting a firmware update. The x value is a 4 character numeric string. The EC Level should match the new firmware file. If the scanner responds with an EC Level “equal to” or “greater than” the value on the command line the firmware update will be aborted. If the scanner responds with an EC Level “less than” the value on the command line the firmware update will continue.")]
        public int ECLevel {
            get { return _ECLevel; }
            set { _ECLevel = value; }
        }

        /// <summary>
        /// Set only when a path is given and the file exists on disk. A null value leaves the field
        /// as it was, and a missing file throws, so HasHostDownloadFile reports false when no file
        /// option was used.
        /// </summary>
        private string _HostDownloadFile;
        [Option('f', "file", Required = false, HelpText = "Update the scanner with the firmware or config file x.  The scanner's ID, health, and status is recorded before and after the firmware update. If No File is specified, then no download will occur.")]
        public string HostDownloadFile {
            get { return _HostDownloadFile; }
            set {
                if(value != null) {
                    if(System.IO.File.Exists(value)) {
                        _HostDownloadFile = value;
                    } else {
                        throw new Exception("Unable to locate Host Download File: " + value);
                    }
                }
            }
        }
        /// <summary>
        /// True only when a path passed the existence check in the setter.
        /// </summary>
        public bool HasHostDownloadFile() {
            return IsNonEmpty(ref _HostDownloadFile);
        }
        private string _logFileName;
        [Option('l', "log", Default = "dlslog.txt", Required = false, HelpText = "Log File to use, Default dlslog.txt. ")]
        public string LogFileName {
            get { return _logFileName; }
            set {
                _logFileName = value;
            }
        }
        public bool HasLogFileName() {
            return IsNonEmpty(ref _logFileName);
        }
        /// <summary>
        /// Zero means no COM port was given. UpdateModel writes the serial settings to the registry
        /// only for a non-zero port, and the setter leaves this field untouched for zero.
        /// </summary>
        private int _ComPort;
        [Option('c', "comport", Required = false, HelpText = "Com Port Number to connect to scanner. Only Applicable to Serial Interfaces. Baud, Reconnect Baud, Parity, Stopbits, DataBits are not applicable if Comport is not specified.")]
        public int ComPort {
            get { return _ComPort; }
            set { 
                // ComPort == 0 -- Leave everything alone, no update
                if(value != 0) {
                    // A non-zero port is accepted only if "COM" plus the number appears among the
                    // values of the SERIALCOMM device map. For example, 3 must match a value of
                    // "COM3".
                    Microsoft.Win32.RegistryKey devicemap =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false);
                    if(devicemap != null) {
                        String comport = "COM" + value.ToString();
                        foreach(var  name in devicemap.GetValueNames()) {
                           if(devicemap.GetValue(name).ToString().CompareTo(comport) == 0) {
                              _ComPort = value;
                              return;
                           }
                        } // end for each value
                    }
                    // Reached both when the device map key cannot be opened and when no value
                    // matched the requested port.
                    throw new Exception("Unable to validate comport : " + value.ToString());
                }
            }
        }
        private int _ConnectBaudRate = 9600;
        /// <summary>
        /// Returns its argument unchanged when it is one of the seven listed rates, so both baud
        /// setters can assign the result directly. Any other value, such as 14400, throws.
        /// </summary>
        static int ValidBaudRate(int baud) {
            switch(baud) {
                case 2400: case 4800: case 9600: case 19200: case 38400: case 57600: case 115200:
                    return baud;
                default:
                    throw new Exception("Invalid Baud Rate Specified: " + baud.ToString());
            }
        }
        [Option('b', "baud", Default = 9600, Required = false, HelpText = "Baud rate to Connect with before and during download. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified.  (2400|4800|9600|19200|38400|57600|115200)")]
        public int ConnectBaudRate {
            get { return _ConnectBaudRate; }
            set { _ConnectBaudRate = ValidBaudRate(value); }
        }
        /// <summary>
        /// UpdateModel writes this into the scanner's registry key once the update reports its
        /// first progress step, replacing the connect rate written at connect time.
        /// </summary>
        private int _ReconnectBaudRate = 9600;
        [Option('t', "tbaud", Default = 9600, Required = false, HelpText = "Baud rate to Re-Connect with after download completes. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (2400|4800|9600|19200|38400|57600|115200)")]
        public int ReconnectBaudRate {
            get { return _ReconnectBaudRate; }
            set { _ReconnectBaudRate = ValidBaudRate(value); }
        }
        /// <summary>
        /// Stored as the System.IO.Ports.Parity enum and exposed as its name, for example "Odd".
        /// That name is the text UpdateModel writes to the Parity registry value.
        /// </summary>
        private Parity _Parity = Parity.Odd;
        [Option('p', "parity",Default="Odd", Required = false, HelpText = "Parity. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified.  (O|Odd|N|None|E|Even|M|Mark|S|Space)")]
        public string ParityString {
            get {
                return _Parity.ToString();
            }
            set {
                // Only the first character, upper-cased, is examined. So "e", "Even" and "EXTRA"
                // all select Even, "Mk" selects Mark, and "x" throws.
                switch(value.ToUpper()[0]) {
                    case 'O':
                        _Parity = Parity.Odd;
                        break;
                    case 'N':
                        _Parity = Parity.None;
                        break;
                    case 'E':
                        _Parity = Parity.Even;
                        break;
                    case 'M':
                        _Parity = Parity.Mark;
                        break;
                    case 'S':
                        _Parity = Parity.Space;
                        break;
                    default:
                        throw new Exception("Invalid Parity Specification: " + value);
                }
            }
        }
        /// <summary>
        /// Limited to 7 or 8 by the setter below; stop bits likewise accept only 1 or 2, and either
        /// setter throws on any other value.
        /// </summary>
        private int _DataBits = 7;
        [Option('d', "databits", Default = 7, Required = false, HelpText = "Data Bits. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (7|8)")]
        public int DataBits {
            get { return _DataBits; }
            set {
                switch(value) {
                    case 7: case 8:
                        _DataBits = value;
                        break;
                    default:
                        throw new Exception("Invalid Databits Specified: " + value.ToString());
                }
            }
        }
        private int _StopBits = 1;
        [Option('s', "stopbits", Default = 1, Required = false, HelpText = "Stop Bits. Only Applicable to Serial Interfaces. Not Applicable if COM Port is not specified. (1|2)")]
        public int StopBits {
            get { return _StopBits; }
            set {
                switch(value) {
                    case 1: case 2:
                        _StopBits = value;
                        break;
                    default:
                        throw new Exception("Invalid Stopbits Specified: " + value.ToString());
                }
            }
        }
        /// <summary>
        /// Must name a subkey of the OPOS scanner registry key, compared as an exact string. On a
        /// miss, the thrown message lists every registered name so a valid one can be chosen.
        /// UpdateModel later uses this name to open the scanner's own registry key.
        /// </summary>
        private string _ScannerName;
        [Option('a', "scanner", Required = true, HelpText = "The OPOS Scanner Name to be used:  SCRS232Scanner, RS232Scanner, USBScanner")]
        public string ScannerName {
            get { return _ScannerName; }
            set { 
                // Validate with registry.
                Microsoft.Win32.RegistryKey Scanners =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner");
                // A missing OPOS scanner key means no service objects are registered, so no name
                // can be checked.
                if(Scanners == null) {
                    throw new Exception("Unable to Open [HKLM\\SOFTWARE\\OLEforRetail\\ServiceOPOS\\Scanner] Registry Location.");
                }
                if(Scanners.GetSubKeyNames().Contains(value)) {
                    _ScannerName = value;
                } else {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Unable to locate scanner name: {0}\r\n", value);
                    sb.AppendLine("Use one of the following scanner names:");
                    foreach(String name in Scanners.GetSubKeyNames()) {
                        sb.AppendLine(name);
                    }
                    throw new Exception(sb.ToString());
                }
                Scanners.Close();
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on every read, so callers may change the returned one without
        /// affecting later reads.
        /// </summary>
        public Dictionary<String, String> ShortModelNumbers {
            get { return LoadShortModelNumbers(); }
        }

        /// <summary>
        /// Keys are the leading characters of a scanner's top model number, and values are the
        /// short names accepted by -F when -r is set. Several keys share one value, so a single
        /// short name can match more than one prefix.
        /// </summary>
        private static Dictionary<String, String> LoadShortModelNumbers() {
            Dictionary<String, String> model_numbers = new Dictionary<string, string>();
            model_numbers.Add("952", "9500 SS");
            model_numbers.Add("953", "9500 SS");
            model_numbers.Add("954", "9500 SS");
            model_numbers.Add("951", "9500 SO");
            model_numbers.Add("955", "9500 SO");
            model_numbers.Add("852", "8500 SS");
            model_numbers.Add("851", "8500 S0");
            model_numbers.Add("M23", "2300 HS");
            model_numbers.Add("M22", "2200 VS");
            model_numbers.Add("842", "8400 SS");
            model_numbers.Add("832", "8300 SS");
            model_numbers.Add("841", "8400 SO");
            model_numbers.Add("831", "8300 SO");
            model_numbers.Add("822", "8200 SS");
            model_numbers.Add("821", "8200 SO");
            model_numbers.Add("859", "8500XT SO");
            model_numbers.Add("857", "8500XTS SO");
            model_numbers.Add("858", "8500XT SS");
            model_numbers.Add("855", "8500XT SS");
            model_numbers.Add("868", "8500XTS SS");
            model_numbers.Add("865", "8500XTS SS");
            model_numbers.Add("981", "9800i SO");
            model_numbers.Add("982", "9800i SS");
            model_numbers.Add("984", "9800i SS");
            model_numbers.Add("931", "9300i SO");
            model_numbers.Add("932", "9300i SS");
            model_numbers.Add("936", "9300i SS");
            model_numbers.Add("941", "9400i SO");
            model_numbers.Add("942", "9400i SS");
            model_numbers.Add("946", "9400i SS");
            return model_numbers;
        }
        /// <summary>
        /// When set, -F takes one of the short names from the table above instead of a raw model
        /// number prefix.
        /// </summary>
        [Option('r', HelpText = "Use Short Model Names. ***The short model numbers must be quoted on the command line***")]
        public bool UseShortModelNames {get;set;}

        /// <summary>
        /// Used to specify the model number of the scanner.  This will be checked before firmware/config update, and abort if incorrect.
        /// </summary>
        private String _modelNumberFilter;
        /// <summary>
        /// UpdateController.IsCorrectScanner compares this either as a leading prefix of the
        /// scanner's top model number or, with -r, against the short name mapped from that number.
        /// Null or empty turns the comparison off.
        /// </summary>
        [Option('F', "filter", Default=null,Required = false, HelpText = "Model Number Validation.  Validate the scanners model number before performing firmware/config update. x = scanner model number. The model number entered on the command line is compared to the model number extracted from the scanner. If the model numbers match the firmware/config update will proceed, if this does not match firmware/config update is performed. This option is only used when performing a firmware/config update. If this switch is not present, no comparison is performed and update will proceed. If the -r short model number option is used the command line must have one of the models listed. ***The short model numbers must be quoted on the command line***")]
        public String ModelNumberFilter {
            get {
                return _modelNumberFilter;
            }
            set {
                _modelNumberFilter = value;
            }
        }

        public bool HasModelNumberFilter() {
            return IsNonEmpty(ref _modelNumberFilter);
        }

        /// <summary>
        /// Print All OPOS Names.
        /// </summary>
        public String PrintScannerNames() {
            // Lists the OPOS scanner subkeys, one per tab-indented line. A missing key or a
            // registry exception is written into the returned text, with each inner exception
            // message added in turn, instead of being thrown, so usage output still prints.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("The following Scanner Names are valid:");
            sb.AppendLine();

            try {
                Microsoft.Win32.RegistryKey ServiceObjects =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER", false);
                if(ServiceObjects == null) {
                    sb.AppendLine("Service Objects are not Registered! Missing Registry Key: [HKLM\\SOFTWARE\\OLEforRetail\\ServiceOPOS\\SCANNER]");
                } else {
                    foreach(var subkeyname in ServiceObjects.GetSubKeyNames()) {
                        sb.AppendLine("\t" + subkeyname);
                    }
                }
            }
            catch(Exception e) {
                while(e != null) {
                    sb.AppendLine(e.Message);
                    e = e.InnerException;
                }
            }
            return sb.ToString();
        }

        public String PrintShortModelNumbers() {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("The following Short Model Name Filters are valid:");
            sb.AppendLine();
            // Collects each short name once, in the order first seen, because several prefixes map
            // to the same name. Each is printed in quotes, matching how it must be typed on the
            // command line.
            List<String> short_names = new List<string>();
            foreach(var long_model_name in this.ShortModelNumbers.Values) {
                if(!short_names.Contains(long_model_name)) {
                    short_names.Add(long_model_name);
                }
            }
            foreach(var name in short_names) {
                sb.Append("\t");
                sb.AppendLine("\"" + name + "\"");
            }
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Return the Usage Help Text, used by the CommandLine Argument Parser Library.
        /// </summary>
        /// <returns></returns>
        public string GetUsage(ParserResult<Options> result) {
            // Builds the help text from the parse result and adds the parser's error messages when
            // parsing failed. It then appends the short model names and the registered scanner
            // names.
            var help = new HelpText {
                Copyright = new CopyrightInfo(Assembly.GetEntryAssembly().FullName, DateTime.Now.Year),
                AdditionalNewLineAfterOption = true,
                AddDashesToOption = true
            };
            help.AddOptions(result);
            if(result.Tag == ParserResultType.NotParsed) {
                HelpText.DefaultParsingErrorsHandler(result, help);
            }
            return help.ToString() + PrintShortModelNumbers() +  PrintScannerNames();
        }
        /// <summary>
        /// Helper function to return true if string (str) is not null and not empty
        /// </summary>
        /// <param name="str">AString to be validated</param>
        /// <returns>True for Input String Non Null and Not Empty</returns>
        public bool IsNonEmpty(ref String str) {
            // The ref parameter is only read. Returns true for any non-null string other than "".
            return (str != null) && (str != "");
        }
    }
}
