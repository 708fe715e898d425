// Stand-in for the OPOS install: lays out, in the folder given, a Mono registry (point MONO_REGISTRY_PATH at it)
// with the ServiceOPOS settings, two scanners, the serial port map and the stand-in devices' values.
using System;
using System.IO;
using Microsoft.Win32;

namespace OposScanner_CCO {
    /// <summary>
    /// Needs exactly one folder argument and returns 1 otherwise; then it sets MONO_REGISTRY_PATH
    /// for its own process, writes each registry value through Set, writes both scanners' .device
    /// files into the folder's stats subfolder, and returns 0.
    /// </summary>
    static class Setup {
        static int Main(string[] args) {
            if(args.Length != 1) {
                Console.WriteLine("Usage: mono OposStub.exe FOLDER");
                return 1;
            }
            string folder = Path.GetFullPath(args[0]);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            string stats = Path.Combine(folder, "stats") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(stats);
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS", "ServiceOPOS", @"SOFTWARE\OLEforRetail\ServiceOPOS\Common");
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS\Common", "StatsFile", stats);
            Set(@"HARDWARE\DEVICEMAP\SERIALCOMM", @"\Device\Serial0", "COM1");
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\USBScanner", "DisableOnReleaseAndClose", "1");
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\RS232Scanner", "DisableOnReleaseAndClose", "1");
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\RS232Scanner", "Port", "COM1");
            Set(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\RS232Scanner", "BaudRate", "9600");
            // Mono lowercases key names, so the program names the scanners in lower case.
            File.WriteAllLines(stats + "usbscanner.device", new[] {
                "TopModelNumber = 9520-4000-0001",
                "ApplicationROM = DR95200120",
                "ApplicationRevisionLevel = 0120",
                "ConfigurationFileID = CFG9520A",
                "SerialNumber = G95201234"
            });
            File.WriteAllLines(stats + "rs232scanner.device", new[] {
                "TopModelNumber = 8502-3000-0002",
                "ApplicationROM = DR85020210",
                "ApplicationRevisionLevel = 0210",
                "ConfigurationFileID = CFG8502B",
                "SerialNumber = G85025678"
            });
            Console.WriteLine("Registry and scanners laid out; run ELDEVIK with MONO_REGISTRY_PATH=" + folder);
            return 0;
        }

        private static void Set(string key_name, string name, string value) {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(key_name);
            key.SetValue(name, value);
            key.Close();
        }
    }
}
