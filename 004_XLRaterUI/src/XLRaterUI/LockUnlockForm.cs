/*
 * Runs the lock/unlock password dialog over a JSON LockConfig and returns the updated config as
 * JSON, or an empty string if the user closes the window without succeeding. PopulateForm sets the
 * mode from whether a password is stored, then shows the dialog modally. The dialog's button
 * handler calls back into the static methods here, which share the config and a success flag.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class LockUnlockForm
    {
        private static LockUnlock _lockUnlock;
        private static LockConfig _lockConfig;
        private static bool _cancelledByCloseButton;

        public static string PopulateForm(string json)
        {
            // Assumed cancelled until the button handler calls FormClosedByLockButton. Closing the
            // window any other way leaves this true.
            _cancelledByCloseButton = true;
            _lockUnlock = new LockUnlock();
            _lockConfig = JsonConvert.DeserializeObject<LockConfig>(json);
            // With no stored password the dialog offers to set one and asks for confirmation.
            // Otherwise it asks for the existing password only.
            if (string.IsNullOrWhiteSpace(_lockConfig.Password))
            {
                _lockConfig.IsLocked = false;
                _lockUnlock.LabelHeader.Content= "Enter password to lock config";
                _lockUnlock.ButtonLockUnlock.Content = "Lock";
                _lockUnlock.LabelConfirmPassword.Visibility = Visibility.Visible;
                _lockUnlock.PasswordBoxConfirmPassword.Visibility = Visibility.Visible;
            }
            else
            {
                _lockConfig.IsLocked = true;
                _lockUnlock.LabelHeader.Content = "Enter password to unlock config";
                _lockUnlock.ButtonLockUnlock.Content = "Unlock";
                _lockUnlock.LabelConfirmPassword.Visibility = Visibility.Hidden;
                _lockUnlock.PasswordBoxConfirmPassword.Visibility = Visibility.Hidden;
            }

            _lockUnlock.ShowDialog();
            
            if(_cancelledByCloseButton)
                return string.Empty;
            return JsonConvert.SerializeObject(_lockConfig, Formatting.Indented);
        }

        /// <summary>
        /// Stores the new password as EnteredPassword along with the user and time that
        /// GetLockDetails reports, then closes the dialog.
        /// </summary>
        public static void UpdateLockConfig()
        {
            _lockConfig.IsLocked = false;
            _lockConfig.EnteredPassword = _lockUnlock.PasswordBoxEnterPassword.Password.ToString();
            _lockConfig.UserName = Environment.UserName;
            _lockConfig.UpdatedTime = DateTime.Now;
            _lockUnlock.Close();
        }
        public static void UpdateUnlockConfig()
        {
            _lockConfig.IsLocked = true;
            _lockConfig.EnteredPassword = _lockUnlock.PasswordBoxEnterPassword.Password;
            _lockUnlock.Close();
        }

        public static bool CorrectPassword(string password)
        {
            // An exact, case-sensitive comparison with the stored password.
            return _lockConfig.Password.Equals(password);
        }

        public static void FormClosedByLockButton()
        {
            _cancelledByCloseButton = false;    
        }

        public static string GetLockDetails()
        {
            // The time is shown as two-digit day, abbreviated month, two-digit year and 12-hour
            // time without an AM/PM marker.
            return $"Protected by {_lockConfig.UserName} on {_lockConfig.UpdatedTime:dd-MMM-yy hh:mm}";
        }
    }
}
