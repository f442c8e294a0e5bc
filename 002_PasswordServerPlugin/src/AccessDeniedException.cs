using System;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Thrown from a password read that the user may not see, so the read gives no value.
    /// </summary>
    public class AccessDeniedException : Exception
    {
    }
}
