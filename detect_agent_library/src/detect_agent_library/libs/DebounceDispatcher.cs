/*
 * Runs only the last action passed to Debounce, once, after debounceTime milliseconds pass with no
 * further call, by restarting one shared timer on each call.
 */
using System;
using System.Threading;

namespace detect_agent_library.libs {
    internal class DebounceDispatcher {
        private Timer debounceTimer;
        private Action debouncedAction;
        private int debounceTime;

        public DebounceDispatcher(int debounceTime) {
            this.debounceTime = debounceTime;
            debounceTimer = new Timer(ExecuteDebouncedAction);
        }

        public void Debounce(Action action) {
            debouncedAction = action;
            // Infinite period means one firing, on a thread-pool thread.
            debounceTimer.Change(debounceTime, Timeout.Infinite);
        }

        private void ExecuteDebouncedAction(object state) {
            debouncedAction?.Invoke();
        }

    }
}
