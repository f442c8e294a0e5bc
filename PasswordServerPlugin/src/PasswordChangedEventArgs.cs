/*
 * Carries the old and new password to a password-changed handler, plus a DoNotClose flag that
 * starts false.
 */
using System;

namespace PasswordServerPlugin
{
    public class PasswordChangedEventArgs : EventArgs
    {
        public PasswordChangedEventArgs()
        {
            DoNotClose = false;
        }

        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public bool DoNotClose { get; set; }
    }
}
