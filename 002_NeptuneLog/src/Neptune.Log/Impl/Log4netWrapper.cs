using log4net;
using log4net.Core;

namespace Neptune.Log.Impl
{
    /// <summary>
    /// Wraps the log4net logger it is handed; itself a log4net ILog
    /// </summary>
    public class Log4netWrapper : LogImpl
    {
        public Log4netWrapper(ILog logger) : base(logger.Logger)
        {
        }
    }
}
