using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ELDEVIK {
    /// <summary>
    /// Snapshot of one HKLM key's values, taken by Save and written back by Restore. Values are
    /// kept as their ToString text and written back as strings.
    /// </summary>
    class SaveRestoreRegistry {
        /// <summary>
        /// Contains the registry key to save and restore.
        /// </summary>
        private string RegKey;
        private RegistryKey key;
        private Dictionary<string, String> DataSaver = new Dictionary<string, string>();

        public SaveRestoreRegistry(string key_name) {
            RegKey = key_name;
        }

        /// <summary>
        /// Save the value names and values into a local dictionary container for later restore.
        /// </summary>
        /// <returns>For success true</returns>
        public bool Save() {
            // Save works once per instance. A second call meets a name already in DataSaver, Add
            // throws, and Save returns false.
            try {
                key = Registry.LocalMachine.OpenSubKey(RegKey);
                if (key == null) {
                    return false;
                }
                foreach(var value_name in key.GetValueNames()) {
                    DataSaver.Add(value_name, key.GetValue(value_name).ToString());
                }
                key.Close();
                key = null;
            }
            catch (Exception) {
                if (key != null) {
                    key.Close();
                }
                key = null;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Restore the local container to the local registry key.
        /// </summary>
        /// <returns>For success true</returns>
        public bool Restore() {
            try {
                key = Registry.LocalMachine.OpenSubKey(RegKey,true);
                if (key == null) {
                    return false;
                }
                // Clear all values so only the saved values remain
                foreach(String value_name in key.GetValueNames()) {
                    key.DeleteValue(value_name);
                }
                // If Save never succeeded, DataSaver is empty and the key is left with no values
                // at all.
                foreach(String value_name in DataSaver.Keys) {
                    key.SetValue(value_name, DataSaver[value_name]);
                }
                key.Close();
                key = null;
            }
            catch (Exception) {
                if (key != null) {
                    key.Close();
                }
                key = null;
                return false;
            }
            return true;
        }
    }
}
