// Stand-in for the OPOS scanner control (interop OposScanner_CCO), its service object and the
// scanner device behind them, which can't be had here. The device's values are "Name = Value"
// lines kept in <StatsFile><scanner name>.device, so they last between runs; Setup lays them out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using OPOSCONSTANTSLib;

namespace OposScanner_CCO {
    public delegate void ErrorEventHandler(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse);
    public delegate void DirectIOEventHandler(int EventNumber, ref int pData, ref string pString);
    public delegate void DataEventHandler(int Status);
    public delegate void StatusUpdateEventHandler(int Data);

    public class OPOSScannerClass {
        // UnifiedPOS result and status codes.
        private const int OPOS_E_NOTCLAIMED = 103;
        private const int OPOS_E_NOHARDWARE = 107;
        private const int OPOS_E_NOEXIST = 109;
        private const int OPOS_SUE_UF_PROGRESS = 2100;
        private const string ScannerKeys = @"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\";

#pragma warning disable 67 // The stand-in device reports no errors, direct IO or scans.
        public event ErrorEventHandler ErrorEvent;
        public event DirectIOEventHandler DirectIOEvent;
        public event DataEventHandler DataEvent;
#pragma warning restore 67
        public event StatusUpdateEventHandler StatusUpdateEvent;

        public bool DeviceEnabled { get; set; }
        public bool DecodeData { get; set; }
        public bool DataEventEnabled { get; set; }

        private string DeviceName;
        private bool Claimed;

        public int Open(string name) {
            // Keys are opened read-only: closing a writable one would invalidate the program's own handle under Mono.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ScannerKeys + name);
            if(key == null) {
                return OPOS_E_NOEXIST;
            }
            key.Close();
            DeviceName = name;
            return 0;
        }

        /// <summary>
        /// The timeout is ignored in this stub; the OPOS control waits up to that many milliseconds
        /// for the device to be claimed.
        /// </summary>
        public int ClaimDevice(int timeout) {
            string device = DeviceFile();
            if(!File.Exists(device)) {
                return OPOS_E_NOHARDWARE;
            }
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ScannerKeys + DeviceName);
            if("1".Equals(key.GetValue("CheckIHSOnClaim"))) {
                // The statistics file: the device's values and the connection it was claimed with.
                List<string> lines = new List<string>(File.ReadAllLines(device));
                foreach(string name in new[] { "Port", "BaudRate", "DataBits", "Parity", "StopBits" }) {
                    if(key.GetValue(name) != null) {
                        lines.Add(name + " = " + key.GetValue(name));
                    }
                }
                File.WriteAllLines(StatsFolder() + DeviceName + ".PRF", lines.ToArray());
            }
            key.Close();
            Claimed = true;
            return 0;
        }

        public int ReleaseDevice() {
            if(!Claimed) {
                return OPOS_E_NOTCLAIMED;
            }
            Claimed = false;
            return 0;
        }

        /// <summary>
        /// Close here only forgets the name and leaves Claimed set, unlike the OPOS control, which
        /// also releases a claimed device on close.
        /// </summary>
        public int Close() {
            DeviceName = null;
            return 0;
        }

        public int UpdateFirmware(string file) {
            if(!Claimed) {
                return OPOS_E_NOTCLAIMED;
            }
            new Thread(() => Download(file)).Start();
            return 0;
        }

        /// <summary>
        /// The device takes the file's "Name = Value" lines in place of its own values.
        /// </summary>
        private void Download(string file) {
            StatusUpdateEvent(OPOS_SUE_UF_PROGRESS + 1);
            string device = DeviceFile();
            List<string> values = new List<string>(File.ReadAllLines(device));
            bool taken = false;
            foreach(string line in File.ReadAllLines(file)) {
                int equal = line.IndexOf(" = ");
                if(line.StartsWith("#") || equal < 1) {
                    continue;
                }
                int index = values.FindIndex(value => value.StartsWith(line.Substring(0, equal + 3)));
                if(index < 0) {
                    values.Add(line);
                } else {
                    values[index] = line;
                }
                taken = true;
            }
            if(!taken) {
                StatusUpdateEvent((int)OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK);
                return;
            }
            StatusUpdateEvent(OPOS_SUE_UF_PROGRESS + 50);
            File.WriteAllLines(device, values.ToArray());
            StatusUpdateEvent((int)OPOS_Constants.OPOS_SUE_UF_COMPLETE);
        }

        private string DeviceFile() {
            return StatsFolder() + DeviceName + ".device";
        }

        /// <summary>
        /// The StatsFile folder of the key that SOFTWARE\OLEforRetail\ServiceOPOS's ServiceOPOS value names.
        /// </summary>
        private static string StatsFolder() {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS");
            string settings = key.GetValue("ServiceOPOS").ToString();
            key.Close();
            key = Registry.LocalMachine.OpenSubKey(settings);
            string folder = key.GetValue("StatsFile").ToString();
            key.Close();
            return folder;
        }
    }
}
