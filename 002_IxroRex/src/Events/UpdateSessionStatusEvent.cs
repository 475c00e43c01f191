using System;
using IxroRex.EventArguments;

namespace IxroRex.Events
{
    /// <summary>
    /// Announces whether the event stream session with the device is up.
    /// </summary>
    public class UpdateSessionStatusEvent
    {
        public event EventHandler<UpdateSessionStatusEventArgs> SessionStatusUpdate;

        public void UpdateSessionState(bool state)
        {
            SessionStatusUpdate?.Invoke(this, new UpdateSessionStatusEventArgs(state));
        }
    }
}
