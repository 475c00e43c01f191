/*
 * Carries the session state to SessionStatusUpdate handlers; the example prints true as up and
 * false as down.
 */
using System;

namespace IxroRex.EventArguments
{
    public class UpdateSessionStatusEventArgs : EventArgs
    {
        public bool SessionStateData { get; private set; }

        public UpdateSessionStatusEventArgs(bool sessionStateData)
        {
            SessionStateData = sessionStateData;
        }
    }
}
