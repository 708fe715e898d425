/*
 * Wraps the OPOS scanner control object and tracks a small state machine. ConnectToScanner moves
 * from Disconnected to Connected, UpdateScanner moves from Connected to Updating, and the final
 * status update event returns to Connected. Any failure goes through Error, which logs and sets
 * Error; from there only DisconnectFromScanner proceeds. The scanner's OPOS registry key, opened
 * writable in the constructor, receives serial settings before the claim and the reconnect baud
 * rate during the update. Outcomes are reported through the Message, Notification and
 * FinishedUpdate events, and the last of these releases UpdateController's wait.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using OposScanner_CCO;
using OPOSCONSTANTSLib;
using System.IO.Ports;

namespace ELDEVIK {
    public class UpdateModel {
        /// <summary>
        /// This status value is handled apart from the OPOS range. It only logs and does not end
        /// UpdateController's wait.
        /// </summary>
        private const int FIRMWARE_UPDATE_COMPLETE = 666;
        public event FinishUpdate FinishedUpdate;
        public delegate void FinishUpdate(int finish_code);

        public event UpdateState Notification;
        public delegate void UpdateState(UpdateStates state);

        public event StatusMessage Message;
        public delegate void StatusMessage(string message);
        
        private void UpdateModel_FinishedUpdate(int finish_code) {
        }
        private int ReconnectBaudRate;
        private RegistryKey OposKey;
        private OPOSScannerClass Scanner;
        private UpdateStates State;

        /// <summary>
        /// Constructor of UpdateModel Class.  Creates the OPOS Scanner, adds Event Handlers and opens the scanner's registry key.
        /// </summary>
        /// <param name="options">Scanner Options Class</param>
        public UpdateModel(Options options) {
            Scanner = new OPOSScannerClass();
            Scanner.ErrorEvent += new ErrorEventHandler(Scanner_ErrorEvent);
            Scanner.DirectIOEvent += new DirectIOEventHandler(Scanner_DirectIOEvent);
            Scanner.DataEvent += new DataEventHandler(Scanner_DataEvent);
            Scanner.StatusUpdateEvent += new StatusUpdateEventHandler(Scanner_StatusUpdateEvent);
            // The empty handlers keep each event non-null, so Log, ChangeState and the status
            // handler can raise them without checking for subscribers.
            Message += new StatusMessage(UpdateModel_Message);
            Notification += new UpdateState(UpdateModel_Notification);
            FinishedUpdate += new FinishUpdate(UpdateModel_FinishedUpdate);
            // Opened once with write access. It is null when the scanner's subkey is absent, which
            // ConnectToScanner reports as an error.
            OposKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS\SCANNER\" + options.ScannerName, true);
        }

        public bool UpdateScanner(Options options) {
            if(State != UpdateStates.Connected) {
                return Error(String.Format("Called Update Scanner While: {0}", State));
            }
            // Kept for Scanner_StatusUpdateEvent, which writes it to the registry during the
            // update.
            ReconnectBaudRate = options.ReconnectBaudRate;
            try {
                // A zero result only means the update started. Completion arrives later as status
                // update events.
                int result = Scanner.UpdateFirmware(options.HostDownloadFile);
                if(result == 0) {
                    Log("Begining Firmware Update.");
                    ChangeState(UpdateStates.Updating);
                    return true;
                } else {
                    Log("Failed to start Firmware Error code: " + result + " : " + (OPOS_Constants)result);
                    return false;
                }
            }
            catch(Exception e) {
                return Exception(e);
            }
        }

        public bool DisconnectFromScanner(Options options) {
            // Refused while updating. From Connected or Error, it disables, releases and closes
            // the device, logging any failed step and continuing to the next.
            if(State == UpdateStates.Disconnected || State == UpdateStates.Updating) {
                return Error(String.Format("DisconnectFromScanner While: {0}", State));
            }
            try {
                Scanner.DeviceEnabled = false;
                if(Scanner.DeviceEnabled) {
                    Log("Failed to Disable Scanner.");
                }
                int result = Scanner.ReleaseDevice();
                if(result != 0) {
                    Log("Release Device Failed Result: " + result);
                }
                result = Scanner.Close();
                if(result != 0) {
                    Log("Close Device Failed Result: " + result);
                }
                ChangeState(UpdateStates.Disconnected);
            }
            catch(Exception e) {
                return Exception(e);
            }
            return true;
        }

        public bool ConnectToScanner(Options options) {
            if(State != UpdateStates.Disconnected) {
                return Error(String.Format("ConnectToScanner While: {0}", State));
            }
            if(OposKey == null) {
                return Error("Invalid Registry Key.");
            }
            try {
                String scanner_name = options.ScannerName;
                int result = Scanner.Open(scanner_name);
                if(result != 0) {
                    return Error ("Invalid Open Result: " + result);
                }
                // These values are written after Open but before ClaimDevice. With no COM port
                // given, the existing registry values are left as they are.
                if(options.ComPort != 0) {
                    OposKey.SetValue("Port", "COM" + options.ComPort.ToString());
                    OposKey.SetValue("BaudRate", options.ConnectBaudRate.ToString());
                    OposKey.SetValue("DataBits", options.DataBits.ToString());
                    OposKey.SetValue("Parity", options.ParityString);
                    OposKey.SetValue("StopBits", options.StopBits.ToString());
                }
                // Record Scanner ID - Needed for Firmware Update
                OposKey.SetValue("CheckIHSOnClaim", "1");
                // Record Scanner Status - Needed for Firmware Update
                OposKey.SetValue("WMIOnClaim", "1");
                // Waits up to 5000 milliseconds for exclusive access to the device.
                result = Scanner.ClaimDevice(5000);
                if(result != 0) {
                    return Error("Invalid Claim Result: " + result);
                }
                // Reading DeviceEnabled back confirms that the enable took effect.
                Scanner.DeviceEnabled = true;
                if(Scanner.DeviceEnabled == false) {
                    return Error("Failed to Enable Device");
                }
                Scanner.DecodeData = true;
                Scanner.DataEventEnabled = true;
                ChangeState(UpdateStates.Connected);
            }
            catch(Exception e) {
                return Exception(e);
            }
            return true;
        }

        private bool Exception (Exception e) {
            StringBuilder sb = new StringBuilder();
            while(e != null) {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }
            return Error(sb.ToString());
        }
        private bool Error(string s) {
            Log(s);
            ChangeState(UpdateStates.Error);
            return false;
        }
        private void Log(string s) {
            Message(s);
        }
        /// <summary>
        /// Sets the state before raising Notification, so handlers see the new state.
        /// </summary>
        private void ChangeState(UpdateStates state) {
            State = state;
            Notification(state);
            Log(String.Format("Change State: {0}", state));
        }
        /// <summary>
        /// Any OPOS error event moves the state to Error, even during an update. UpdateScanner's
        /// wait still depends on a final status event.
        /// </summary>
        private void Scanner_ErrorEvent(int ResultCode, int ResultCodeExtended, int ErrorLocus, ref int pErrorResponse) {
            Log(String.Format("ERROR_EVENT: ResultCode {0}, ResultCodeExtended {1}, ErrorLocus {2}, pErrorResponse {3}", ResultCode, ResultCodeExtended, ErrorLocus, pErrorResponse));
            ChangeState(UpdateStates.Error);
        }
        private void Scanner_DirectIOEvent(int EventNumber, ref int pData, ref string pString) {
            Log(String.Format("DirectIOEvent: EventNumer {0}, pData {1}, pString {2}", EventNumber, pData, pString));
        }
        /// <summary>
        /// OPOS clears DataEventEnabled after delivering each data event, so it is set again to
        /// keep receiving them.
        /// </summary>
        private void Scanner_DataEvent(int Status) {
            Log(String.Format("DataEvent: {0}", Status));
            Scanner.DataEventEnabled = true;
        }
        private void Scanner_StatusUpdateEvent(int Data) {
            const int BEGIN_STATUS_MSG = 2100;
            const int END_STATUS_MSG = 2200;
            // Values from 2100 up to 2199 are progress steps, so 2101 is step 1. At step 1, the
            // registry baud rate switches to the reconnect rate. 2200 and above fall through to
            // the checks below.
            if(Data >= BEGIN_STATUS_MSG && Data < END_STATUS_MSG ) {
                if((Data - BEGIN_STATUS_MSG) == 1) {
                    OposKey.SetValue("BaudRate", ReconnectBaudRate.ToString());
                }
                Log("Update Status: " + (Data - BEGIN_STATUS_MSG));
            } else if (Data == FIRMWARE_UPDATE_COMPLETE) {
                Log("Firmware Update completed successfully. Resetting scanner.");
            } else {
                // Each final result, success or failure, returns the state to Connected and raises
                // FinishedUpdate with the raw code. UpdateController turns that code into its
                // return value.
                switch((OPOS_Constants)Data) {
                    case OPOS_Constants.OPOS_SUE_UF_COMPLETE: // 2200
                        Log(String.Format("Firmware Update Completed Successfully: {0}", (OPOS_Constants)Data));
                        ChangeState(UpdateStates.Connected);
                        FinishedUpdate(Data);
                        break;
                    case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_OK: // 2201
                    case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_UNRECOVERABLE: // 2202
                    case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE: // 2203
                    case OPOS_Constants.OPOS_SUE_UF_FAILED_DEV_UNKNOWN: // 2204
                    case OPOS_Constants.OPOS_SUE_UF_COMPLETE_DEV_NOT_RESTORED: // 2205
                        Log(String.Format("Status Update Event Failed Firmware Results: {0}", (OPOS_Constants)Data));
                        ChangeState(UpdateStates.Connected);
                        FinishedUpdate(Data);
                        break;
                    default:
                        Log(String.Format("StatusUpdateEvent: {0}", Data));
                        break;
                }
            }
        }
        private void UpdateModel_Notification(UpdateStates state) {
        }
        private void UpdateModel_Message(string message) {
        }
    }
}
