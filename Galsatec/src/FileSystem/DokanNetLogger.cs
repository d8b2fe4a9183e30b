using DokanNet.Logging;
using Logger = Galsatec.Logging.Logger;

namespace Galsatec.FileSystem
{
    /// <summary>
    /// Hands Dokan's own messages to the application log. Debug messages are asked for, as the
    /// drive is always mounted in Dokan's debug mode.
    /// </summary>
    class DokanNetLogger : ILogger
    {
        public static DokanNetLogger Instance { get; } = new DokanNetLogger();

        public bool DebugEnabled => true;

        public void Debug(string message, params object[] args) => Logger.d1(Format(message, args));

        public void Info(string message, params object[] args) => Logger.i(Format(message, args));

        public void Warn(string message, params object[] args) => Logger.w(Format(message, args));

        public void Error(string message, params object[] args) => Logger.e(Format(message, args));

        public void Fatal(string message, params object[] args) => Logger.e(Format(message, args));

        private static string Format(string message, object[] args)
        {
            return "Dokan: " + (args == null || args.Length == 0 ? message : string.Format(message, args));
        }
    }
}
