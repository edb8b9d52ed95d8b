/*
 * Shows the Credential window modally, prefilled with the given values, and returns {userId,
 * password} as stored by UpdateCredential when OK is pressed. Without OK, the static fields keep
 * an earlier call's values, or null on the first call.
 */
using System.Windows;

#pragma warning disable 1591

namespace XLRaterUI
{
    public static class CredentialForm
    {
        private static Credential _credential;

        private static string _userId;
        private static string _password;

        public static string[] AddCredential(string userId = "", string password = "")
        {
            _credential = new Credential();
            _credential.TextBoxUserId.Text = userId;
            _credential.BoxUserCredential.Password = password;

            _credential.ShowDialog();

            var credentials = new string[] { _userId, _password };

            return credentials;
        }

        public static void Unload()
        {
            _credential.Hide();
            _credential.Close();
        }

        public static void UpdateCredential()
        {
            _userId = _credential.TextBoxUserId.Text;
            _password = _credential.BoxUserCredential.Password;
            Unload();
        }
    }
}
