using System;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Thrown from a password read that the user may not see, so the read gives no value. The host
    /// shows the Message to the user.
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
            : base("Access denied. The password is not revealed.")
        {
        }
    }
}
