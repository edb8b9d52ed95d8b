/*
 * Code-behind for the password dialog that LockUnlockForm builds and shows. It wires the single
 * button, checks what was typed and passes the outcome to LockUnlockForm, whose static state holds
 * the lock configuration and decides what the dialog returns.
 */
using System;
using System.Windows;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for LockUnlock.xaml
    /// </summary>
    public partial class LockUnlock : Window
    {
        public LockUnlock()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
            TextBlockStatus.Visibility = Visibility.Hidden;
            ButtonLockUnlock.Click += ButtonLockUnlock_Click;
        }

        private void ButtonLockUnlock_Click(object sender, RoutedEventArgs e)
        {
            // The caption, set by LockUnlockForm.PopulateForm to Lock or Unlock, picks the mode,
            // ignoring case and surrounding spaces.
            if (ButtonLockUnlock.Content.ToString().ToLower().Trim() == "lock")
            {
                if (PasswordBoxEnterPassword.Password.Equals(PasswordBoxConfirmPassword.Password))
                {
                    // Reached only when both boxes match, so this rejects the case where both are
                    // empty.
                    if(PasswordBoxEnterPassword.Password == "" && PasswordBoxConfirmPassword.Password == "")
                    {
                        TextBlockStatus.Text = "Please enter the password";
                        TextBlockStatus.Visibility = Visibility.Visible;
                        return;
                    }
                    LockUnlockForm.UpdateLockConfig();
                }
                else
                {
                    // On a mismatch both boxes are cleared so the user retypes the pair.
                    PasswordBoxEnterPassword.Password = "";
                    PasswordBoxConfirmPassword.Password = "";
                    TextBlockStatus.Visibility = Visibility.Visible;
                    TextBlockStatus.Text = "Password doesn't match!";
                    return;
                }
            }
            else
            {
                // Unlock mode hides the confirm box, so only the first box is checked.
                if (LockUnlockForm.CorrectPassword(PasswordBoxEnterPassword.Password))
                {
                    LockUnlockForm.UpdateUnlockConfig();
                }
                else
                {
                    PasswordBoxEnterPassword.Password = "";
                    TextBlockStatus.Visibility = Visibility.Visible;
                    TextBlockStatus.Text = $"Invalid credential\nEnter correct password\n{LockUnlockForm.GetLockDetails()}";
                    return;
                }
            }
            // Reached only on success paths. The Update calls have already closed the window, but
            // this handler finishes before ShowDialog in PopulateForm returns, so the result is
            // kept rather than discarded.
            LockUnlockForm.FormClosedByLockButton();
        }
    }
}
