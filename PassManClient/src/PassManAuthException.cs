/*
 * Exception subclass offering empty, message and message-plus-inner constructors, each passing its
 * arguments to Exception.
 */
using System;

namespace PassMan.Client
{
    public class PassManAuthException : Exception
    {
        public PassManAuthException()
        {
        }

        public PassManAuthException(string message) : base(message)
        {
        }

        public PassManAuthException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
