/*
 * Carries a single response string to handlers of an event.
 */
using System;

namespace detect_agent_library.libs {
    internal class UDPReceiveEventArgs : EventArgs {
        public String Response { get; set; }
    }
}
