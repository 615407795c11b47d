using System;
using System.Collections.Specialized;
using System.Linq;

namespace Neptune.Log
{
    /// <summary>
    /// Log4netMetic treats any value at or above Failed (10) as a failure, and Unknown (-1) sorts
    /// below Success.
    /// </summary>
    public enum OperationStatus
    {
        Unknown = -1,
        Success = 0,
        /// <summary>
        /// Failed and HasError are the only values &gt;= Failed; a new failure kind needs a value
        /// of 10 or more to be ordered with them.
        /// </summary>
        Failed = 10,
        HasError = 11,
    }
    /// <summary>
    /// Metrics Logger
    /// </summary>
    public interface IQosMetric
    {
        /// <summary>
        /// Log log a metric
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="value"></param>
        /// <param name="operationStatus"></param>
        /// <param name="operationParameters"></param>
        void Metric(string metricName, double value, string unit = null, OperationStatus operationStatus = OperationStatus.Success,
                          NameValueCollection operationParameters = null);

        /// <summary>
        /// Infer the elapsed time between start and stop from user parameter measureFunc
        /// By default, even the metric function throw a exception inside. We can still get the excution time. 
        /// This measureFunc is useful if you just like to measure different algorithem, even if some of the algorithem may throw exception
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="measureFunc">Function to measure; its result is returned to the caller</param>
        /// <param name="operationParameters"></param>
        T Metric<T>(string metricName, Func<T> measureFunc, NameValueCollection operationParameters = null);

        /// <summary>
        /// a void method's QoS
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="measureFunc"></param>
        /// <param name="operationParameters"></param>
        void Metric(string metricName, Action measureFunc, NameValueCollection operationParameters = null);
    }


}
