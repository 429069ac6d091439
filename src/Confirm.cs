using System;

namespace KORA
{
    // The one action waiting for the pilot's /y. A newer request replaces an older one.
    public static class Confirm
    {
        static Action pending;

        public static bool Has { get { return pending != null; } }

        public static void Request(Action action)
        {
            pending = action;
        }

        // Runs the pending action and clears it; false when none waits.
        public static bool Accept()
        {
            Action action = pending;
            if (action == null)
            {
                return false;
            }
            // Cleared before running, so the action may ask for a confirm of its own.
            pending = null;
            action();
            return true;
        }

        public static bool Cancel()
        {
            bool had = pending != null;
            pending = null;
            return had;
        }
    }
}
