using System;
using System.Threading;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// A named manual-reset event: whoever opens the same name, such as the OpenCL runtime, shares
    /// it.
    /// </summary>
    public class NamedEvent
    {
        private readonly string name;
        private readonly EventWaitHandle handle;

        public NamedEvent(string name)
        {
            this.name = name;
            handle = new EventWaitHandle(false, EventResetMode.ManualReset, name);
        }

        public void Set()
        {
            handle.Set();
        }

        public void Reset()
        {
            handle.Reset();
        }

        /// <summary>
        /// Returns the index of the event that was signalled, or WaitHandle.WaitTimeout; a timeout
        /// of -1 waits for ever.
        /// </summary>
        public static int WaitAny(NamedEvent[] events, int timeout)
        {
            return WaitHandle.WaitAny(Array.ConvertAll(events, e => (WaitHandle)e.handle), timeout);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
