/*
 * Carries the session ID string to SessionIDUpdate handlers; only the constructor sets it.
 */
using System;

namespace IxroRex.EventArguments
{
    public class UpdateSessionIDEventArgs : EventArgs
    {
        public string SessionUUIDData { get; private set; }

        public UpdateSessionIDEventArgs(string sessionUUIDData)
        {
            SessionUUIDData = sessionUUIDData;
        }
    }
}
