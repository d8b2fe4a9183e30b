using CustomAction.Models;

namespace CustomAction.Actions {
    /// <summary>
    /// One job of the program, created by the argument parser and run in order by Main.
    /// Execute returns 0 on success; any other value stops the remaining actions.
    /// </summary>
    internal abstract class GalsatecBaseAction {
        protected GalsatecBaseAction(GalsatecAction action) {
            Action = action;
        }

        public GalsatecAction Action { get; }

        public abstract int Execute();
    }
}
