using System;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Logger used by every part; messages are objects so that a bare exception can be logged.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);

        void Debug(object message, Exception exception);

        void Info(object message);

        void Info(object message, Exception exception);

        void Warn(object message);

        void Error(object message);

        void Error(object message, Exception exception);
    }
}
