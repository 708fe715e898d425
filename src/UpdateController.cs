/*
 * Drives one scanner update on top of UpdateModel, forwarding its messages and state changes to
 * the Log event and turning its completion event into a return code. Scanner details come from a
 * PRF statistics file whose folder is found through the OPOS registry keys. Each load replaces the
 * shared PRFNamedValues dictionary. The expected order is ConnectToScanner, which loads the file,
 * then IsCorrectScanner, UpdateScanner, GetScannerDetails to reload, and
 * AreScannerVersionsDifferent to compare snapshots, then DisconnectFromScanner. IsCorrectScanner
 * reads whatever was loaded last, so calling it before a successful load finds no values and
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using OPOSCONSTANTSLib;

namespace ELDEVIK {
    public class UpdateController {
        public event UpdateModel.StatusMessage Log;
        private bool FinishedUpdate;
        /// <summary>
        /// Stays -1 when an update never starts. ScannerModel_FinishedUpdate sets it to 0 for a
        /// completed update or to the raw OPOS status code otherwise.
        /// </summary>
        private int FinishCode = -1;
        private String ModelNumberFilter;
        private bool UseShortModelNames;

        private UpdateModel ScannerModel;
        private Dictionary<String, String> PRFNamedValues = new Dictionary<string, string>();
        /// <summary>
        /// Constructor of UpdateController Class.  Creates the OPOS Scanner, and adds Event Handlers.
        /// </summary>
        /// <param name="options">Scanner Options Class</param>
        public UpdateController(Options options) {
            ScannerModel = new UpdateModel(options);
            ScannerModel.Message += new UpdateModel.StatusMessage(ScannerModel_Message);
            ScannerModel.Notification += new UpdateModel.UpdateState(ScannerModel_Notification);
            ScannerModel.FinishedUpdate += new UpdateModel.FinishUpdate(ScannerModel_FinishedUpdate);
            ModelNumberFilter = options.ModelNumberFilter;
            UseShortModelNames = options.UseShortModelNames;
            // Subscribing an empty handler keeps Log non-null, so raising it never throws when no
            // caller has subscribed.
            Log += new UpdateModel.StatusMessage(UpdateController_Message);
        }

        /// <summary>
        /// ScannerModel_FinishedUpdate: Event Handler.
        /// </summary>
        /// <param name="finish_code">The OPOS LastUpdateStatus value</param>
        private void ScannerModel_FinishedUpdate(int finish_code) {
            if(finish_code == (int)OPOS_Constants.OPOS_SUE_UF_COMPLETE) {
                FinishCode = 0;
            } else {
                FinishCode = finish_code;
            }
            FinishedUpdate = true;
        }

        /// <summary>
        /// Returns true only if the model connected and the PRF file was then read. A failed read
        /// logs its messages and returns false, even though the scanner stays connected.
        /// </summary>
        public bool ConnectToScanner(Options o) {
            bool bReturn = false;
            if( ScannerModel.ConnectToScanner(o)) {
                bReturn = LoadPRFFile(o.ScannerName);
            }
            return bReturn;
        }

        // return scanner update status code.
        public int UpdateScanner(Options o) {
            // Reset before starting. ScannerModel_FinishedUpdate sets it when the model reports a
            // final status.
            FinishedUpdate = false;
            if(ScannerModel.UpdateScanner(o)) {
                // Spins, yielding the thread, until the flag is set. There is no timeout, so this
                // returns only after a final status event.
                while(FinishedUpdate == false) {
                    System.Threading.Thread.Sleep(0);
                }
                return FinishCode;
            }
            // Indicate Internal Error -- If Update Failed to start the FinishedUpdate Will Never be Set
            return -1;
        }

        /// <summary>
        /// Returns a copy of freshly loaded values, so a snapshot taken before the update is not
        /// changed by the reload after it. Returns null when loading fails.
        /// </summary>
        public Dictionary<String, String> GetScannerDetails(Options o) {
            Dictionary<String, String> info = null;
            if(LoadPRFFile(o.ScannerName)) {
                info = new Dictionary<string, string>(PRFNamedValues);
            }
            return info;
        }

        /// <summary>
        /// Returns true as soon as one of the three names differs. A name present on only one side
        /// counts as different; a name absent on both sides counts as equal.
        /// </summary>
        public bool AreScannerVersionsDifferent(Dictionary<String, String> first, Dictionary<String, String> second) {
            bool bReturn = false;
            List<String> NamedVersions = new List<string>();

            // Add versions to compare
            NamedVersions.Add("ApplicationROM");
            NamedVersions.Add("ApplicationRevisionLevel");
            NamedVersions.Add("ConfigurationFileID");

            foreach(var versionname in NamedVersions) {
                if(AreNamedValuesDifferent(first, second, versionname)) {
                    bReturn = true;
                    break;
                }
            }
            return bReturn;
        }

        private bool AreNamedValuesDifferent(Dictionary<String, String> first, Dictionary<String, String> second, String name) {
            bool bReturn = false;
            if(first.ContainsKey(name) && second.ContainsKey(name)) {
                if(first[name].CompareTo(second[name]) != 0) {
                    bReturn = true;
                }
            } else if(!(first.ContainsKey(name)) && second.ContainsKey(name)) {
                bReturn = true;
            } else if(first.ContainsKey(name) && !(second.ContainsKey(name))) {
                bReturn = true;
            }
            return bReturn;
        }

        /// <summary>
        /// Passes only when ApplicationRevisionLevel parses as an integer below the -e value. For
        /// example, "0123" parses to 123, which passes against 124. A missing or unparsable value
        /// logs the reason and fails.
        /// </summary>
        private bool ECLevelCheck(Options o) {
            bool bReturn = false;
            if(PRFNamedValues.ContainsKey("ApplicationRevisionLevel")) {
                string value = PRFNamedValues["ApplicationRevisionLevel"];
                Int32 number = 0;
                if(Int32.TryParse(value, out number)) {
                    bReturn = number < o.ECLevel;
                    if(!bReturn) {
                        Log("Scanner EC Level " + number.ToString() + " is greater than or equal to " + o.ECLevel.ToString());
                    }
                } else {
                    Log("Failed to Parse EC Level from File: " + value);
                }
            } else {
                Log("Failed to Load Application Revision Level From Scanner.");
            }
            return bReturn;
        }

        /// <summary>
        /// Without a filter, only the EC check decides. Without -r, the filter must be a leading
        /// prefix of TopModelNumber. With -r, a table prefix matching the start of TopModelNumber
        /// must map to exactly the filter text; for example, filter "9500 SS" passes for a number
        /// starting "953". A missing TopModelNumber returns false.
        /// </summary>
        public bool IsCorrectScanner(Options o) {
            bool bReturn = false;
            if(o.HasModelNumberFilter()) {
                if(this.PRFNamedValues.ContainsKey("TopModelNumber")) {
                    string scanner_model = PRFNamedValues["TopModelNumber"];
                    if(o.UseShortModelNames) {
                        var short_model_names = o.ShortModelNumbers;
                        foreach(var entry in short_model_names) {
                            // Prefixes longer than the model number are skipped so that Substring
                            // does not throw.
                            if(entry.Key.Length > scanner_model.Length) {
                                continue;
                            }
                            String substr = scanner_model.Substring(0, entry.Key.Length);
                            if(entry.Key.CompareTo(substr) == 0) {
                                if(entry.Value.CompareTo(o.ModelNumberFilter) == 0) {
                                    bReturn = ECLevelCheck(o);
                                    break;
                                }
                            }
                        }
                    } else {
                        if(o.ModelNumberFilter.Length <= scanner_model.Length) {
                            String substr = scanner_model.Substring(0, o.ModelNumberFilter.Length);
                            if(o.ModelNumberFilter.CompareTo(substr) == 0) {
                                bReturn = ECLevelCheck(o);
                            }
                        }
                    }
                }
            } else {
                bReturn = ECLevelCheck(o);
            }
            return bReturn;
        }   

        private void ScannerModel_Notification(UpdateStates state) {
            var state_string = String.Format("Scanner Model State Change: {0}", state);
            Log(state_string);
        }

        private void ScannerModel_Message(string message) {
            Log(message);
        }
        private void UpdateController_Message(String message) {
        }

        /// <summary>
        /// Reads the ServiceOPOS value to find the active key path, then reads StatsFile from that
        /// key as a path prefix. The file opened is that prefix plus the scanner name plus ".PRF",
        /// so StatsFile must end with a separator.
        /// </summary>
        private bool LoadPRFFile(string scanner_name) {
            RegistryKey serviceOPOS = null;
            try {
                serviceOPOS = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS");
                var active_subkey = serviceOPOS.GetValue("ServiceOPOS").ToString();
                serviceOPOS.Close();
                serviceOPOS = null;
                serviceOPOS = Registry.LocalMachine.OpenSubKey(active_subkey);
                var prf_path = serviceOPOS.GetValue("StatsFile").ToString();
                var prf_file = System.IO.File.ReadAllLines(prf_path + scanner_name + ".PRF");
                PRFNamedValues.Clear();
                foreach(var line in prf_file) {
                    if(!line.StartsWith("#")) {
                        if(line.Contains('=')) {
                            int index_equal = line.IndexOf('=');
                            // Expects "name = value" with one space on each side of the sign. For
                            // "Foo = 12", the sign is at index 4, giving name "Foo" and value "12"
                            // from index 6. A duplicate name makes Add throw, which ends the load
                            // through the catch.
                            var name = line.Substring(0, index_equal - 1);
                            var value = line.Substring(index_equal + 2, line.Length - (index_equal + 2));
                            PRFNamedValues.Add(name, value);
                        }
                    }
                }
                serviceOPOS.Close();
                serviceOPOS = null;
            }
            catch(Exception e) {
                if(serviceOPOS != null) {
                    serviceOPOS.Close();
                    serviceOPOS = null;
                }
                // Logs the chain of messages and returns false, so callers see a failed load
                // rather than an exception.
                return Exception(e);
            }
            return true;
        }

        private bool Exception(Exception e) {
            StringBuilder sb = new StringBuilder();
            while(e != null) {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }
            Log(sb.ToString());
            return false;
        }

        internal void DisconnectFromScanner(Options options) {
            ScannerModel.DisconnectFromScanner(options);
        }
    }
}
