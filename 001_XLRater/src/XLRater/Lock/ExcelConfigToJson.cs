/*
 * Keeps a lock setting (user name, encrypted password, update time) in cells A1 to A3 of a lock
 * sheet, and uses the decrypted password to protect or unprotect the config sheets and every
 * process data sheet. GetLockConfigs reads the cells into a LockConfig and returns it as JSON, and
 * IsConfigLocked parses that JSON back. UpdateLockConfigs writes the cells from JSON, encrypting
 * the entered password. The lock and unlock routines run each sheet group in its own try block,
 * collect the error messages, and report them in one message box. The lock sheet is re-protected
 * after each read or write of its cells.
 */
using Newtonsoft.Json;
using XLRater.Process;
using System;
using System.Windows;

namespace XLRater.Lock
{ 
    public class ExcelConfigToJson
    {
    
        public static string GetLockConfigs()
        {
            var sheet = LockSheet.GetLockSheet();
            // An empty A2 becomes an empty string, which DecryptPassword returns unchanged and
            // which makes IsLocked false.
            string storedPassword = sheet.Range["A2"].Value2 ?? string.Empty;
            var config = new LockConfig
            {
                UserName = sheet.Range["A1"].Value2 ?? string.Empty,
                Password = DecryptPassword(storedPassword),
                IsLocked = !string.IsNullOrWhiteSpace(storedPassword),
                UpdatedTime = DateTime.FromOADate(Convert.ToDouble(sheet.Range["A3"].Value2)),
            };
            LockSheet.ProtectLockSheet(sheet);
            return JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
        }

        public static bool IsConfigLocked()
        {
            try
            {
                // Any failure while reading the sheet, decrypting or parsing is treated as
                // unlocked.
                var jsonConfig = JsonConvert.DeserializeObject<LockConfig>(GetLockConfigs());
                if (!jsonConfig.IsLocked)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static void UpdateLockConfigs(string json)
        {
            // Only EnteredPassword is stored, and it is encrypted; any Password or IsLocked in the
            // JSON is ignored. An empty EnteredPassword leaves A2 empty, which later reads back as
            // unlocked.
            var config = JsonConvert.DeserializeObject<LockConfig>(json);
            var sheet = LockSheet.GetLockSheet();
            sheet.Range["A1"].Value2 = config.UserName;
            sheet.Range["A2"].Value2 = EncryptPassword(config.EnteredPassword);
            sheet.Range["A3"].Value2 = config.UpdatedTime;
            LockSheet.ProtectLockSheet(sheet);
        }

        private static string EncryptPassword(string text)
        {
            // Empty input returns empty without calling AesOperation, so an empty cell stays
            // empty.
            if (!text.Equals(string.Empty))
            {
                string encryptedPassword = AesOperation.EncryptString(text);
                return encryptedPassword;
            }
            return string.Empty;
        }

        private static string DecryptPassword(string text)
        {
            if (!text.Equals(string.Empty))
            {
                string decryptedPassword = AesOperation.DecryptString(text);
                return decryptedPassword;
            }
            return string.Empty;
        }

        public static void LockConfigSheets()
        {
            // With no stored password there is nothing to lock with, so the method returns without
            // showing a message.
            var password = GetPassword();
            if (String.IsNullOrWhiteSpace(password))
                return;
            var errMsg = string.Empty;

            // Each group is tried on its own, so one failure does not stop the remaining groups
            // from being locked.
            try { ConfigSheets.LockDatabaseInput(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockInput(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockProcess(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockExport(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockPpt(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockMail(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.LockSharePoint(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            // This call reads and decrypts the password from the lock sheet again, instead of
            // using the local value.
            try { LockDataSheet(); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }



            MessageBox.Show(
                string.IsNullOrEmpty(errMsg) ? "Configuration locked" : "Configuration not fully locked:" + errMsg,
                "Locked");
        }

        /// <summary>
        /// Only a matching password unprotects the sheets, backs up A1 to A3 into B1 to B3, and
        /// clears A1 to A3. On a mismatch nothing is shown and the lock sheet is only re-protected.
        /// </summary>
        public static void UnlockConfigSheets(string enteredPassword)
        {
            var sheet = LockSheet.GetLockSheet();
            var password = DecryptPassword(sheet.Range["A2"].Value2 ?? string.Empty);
            if (enteredPassword.Equals((string)password))
            {
                // This must run before A2 is cleared, because UnlockDataSheet inside it gets its
                // password from A2 through GetPassword. Clearing A2 first would unlock the data
                // sheets with an empty password.
                UnProtectConfigSheets(enteredPassword);

                // Fetched again because GetPassword, reached through UnlockDataSheet, re-protects
                // the lock sheet.
                sheet = LockSheet.GetLockSheet();

                //Backup values
                try{
                    // The backup copies the still-encrypted password; copy errors are ignored so
                    // the clearing below still happens.
                    sheet.Range["B1"].Value2 = sheet.Range["A1"].Value2;
                    sheet.Range["B2"].Value2 = sheet.Range["A2"].Value2;
                    sheet.Range["B3"].Value2 = sheet.Range["A3"].Value2;
                }
                catch { }

                sheet.Range["A1"].Value2 = string.Empty;
                sheet.Range["A2"].Value2 = string.Empty;//empty lock password once unlocked
                sheet.Range["A3"].Value2 = null;//empty time cell, read back as 0 by GetLockConfigs
                
            }

            LockSheet.ProtectLockSheet(sheet);

        }

        public static void UnProtectConfigSheets(string password)
        {
            var errMsg = string.Empty;

            try { ConfigSheets.UnlockDatabaseInput(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockInput(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockProcess(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockExport(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockPpt(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockMail(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { ConfigSheets.UnlockSharePoint(password); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }

            try { UnlockDataSheet(); }
            catch (Exception ex) { errMsg += "\n" + ex.Message; }


            MessageBox.Show(
            string.IsNullOrEmpty(errMsg) ? "Configuration unlocked" : "Configuration not fully unlocked:" + errMsg,
            "Unlocked");
        }


        /// <summary>
        /// An empty name means every data sheet named in the process config. Unlike
        /// UnlockDataSheet, this method stops when no password is stored.
        /// </summary>
        public static void LockDataSheet(string dataSheetName="")
        {
            var password = GetPassword();
            if (password == "")
            {
                return;
            }
            if (dataSheetName != "")
            {
                DataSheets.LockDataSheet(dataSheetName, password);
            }
            else
            {
                // Each process entry's DataSheetName is locked with the same decrypted password.
                var processConfigModel = JsonConvert.DeserializeObject<System.Collections.Generic.List<ProcessConfig>>(XLRater.Process.ExcelConfigToJson.GetProcessConfigInJson());
                foreach (var proc in processConfigModel)
                {
                    DataSheets.LockDataSheet(proc.DataSheetName, password);
                }
            }
        }

        public static void UnlockDataSheet(string dataSheetName="")
        {
            var password = GetPassword();

            if (dataSheetName != "")
            {
                DataSheets.UnlockDataSheet(dataSheetName, password);
            }
            else
            {
                var processConfigModel = JsonConvert.DeserializeObject<System.Collections.Generic.List<ProcessConfig>>(XLRater.Process.ExcelConfigToJson.GetProcessConfigInJson());
                foreach (var proc in processConfigModel)
                {
                    DataSheets.UnlockDataSheet(proc.DataSheetName, password);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when A2 is empty, which callers treat as no lock being set.
        /// </summary>
        private static string GetPassword()
        {
            var sheet = LockSheet.GetLockSheet();
            var password = DecryptPassword(sheet.Range["A2"].Value2 ?? string.Empty);
            LockSheet.ProtectLockSheet(sheet);

            return (string)password;
        }
    }

    /// <summary>
    /// Password carries the decrypted stored value on reads, while EnteredPassword carries the new
    /// value on writes.
    /// </summary>
    public class LockConfig
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string EnteredPassword { get; set; }
        public DateTime UpdatedTime { get; set; }
        public bool IsLocked { get; set; }
    }

}
