using System;
using IxroRex.EventArguments;

namespace IxroRex.Events
{
    /// <summary>
    /// Announces the session ID that the device sends as the first message of its event stream.
    /// </summary>
    public class UpdateSessionIDEvent
    {
        public event EventHandler<UpdateSessionIDEventArgs> SessionIDUpdate;

        public void UpdateSessionIDData(string sessionUUID)
        {
            SessionIDUpdate?.Invoke(this, new UpdateSessionIDEventArgs(sessionUUID));
        }
    }
}
