/*
 * Puts NLog loggers behind ILogger. LogManager.Default builds a wrapper for a logger name, and
 * GetCurrentClassLogger names it after the class of the method that calls it. Each wrapper
 * forwards Debug and Info calls to the NLog logger it holds.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Qualero.LineGene.Commons.Log
{
    public interface ILogger
    {
        bool IsDebugEnabled { get; }

        void Debug(string format, params object[] args);

        void Info(string format, params object[] args);
    }

    /// <summary>
    /// Hands the loggers on to NLog; the host's NLog configuration decides where they write.
    /// </summary>
    public class LogManager
    {
        public static LogManager Default { get; } = new LogManager();

        public ILogger GetLogger(string name)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(name));
        }

        /// <summary>
        /// A logger named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            // StackFrame(1) is the caller's frame. NoInlining keeps this method from being inlined
            // into its caller, which would shift the frames and name the wrong class.
            return Default.GetLogger(new StackFrame(1).GetMethod().DeclaringType.FullName);
        }

        private class NLogLogger : ILogger
        {
            private readonly NLog.Logger _logger;

            public NLogLogger(NLog.Logger logger)
            {
                _logger = logger;
            }

            public bool IsDebugEnabled
            {
                get { return _logger.IsDebugEnabled; }
            }

            public void Debug(string format, params object[] args)
            {
                // With no arguments the format goes to NLog alone, as the message, rather than
                // with an empty argument array.
                if (args.Length == 0)
                    _logger.Debug(format);
                else
                    _logger.Debug(format, args);
            }

            public void Info(string format, params object[] args)
            {
                if (args.Length == 0)
                    _logger.Info(format);
                else
                    _logger.Info(format, args);
            }
        }
    }
}
