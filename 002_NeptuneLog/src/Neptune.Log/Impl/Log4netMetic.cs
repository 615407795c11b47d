/*
 * Writes quality-of-service metrics as single Info lines to a log4net logger given at
 * construction. The two timing overloads run the caller's delegate under a Stopwatch and pass the
 * elapsed milliseconds to the value overload. That overload formats name, status, value, unit and
 * URL-encoded parameters into one bracketed line. A failing delegate is logged with status Failed
 * and its exception text, then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using log4net;
using System.Web;

namespace Neptune.Log.Impl
{
    public class Log4netMetic : IQosMetric
    {
        private ILog _logger;

        public Log4netMetic(ILog logger)
        {
            if(logger == null)
            {
                throw new NullReferenceException("Logger must be initalized with existing ILog object");
            }
            this._logger = logger;
        }
        public void Metric(string metricName, double value, string unit = null, OperationStatus operationStatus = OperationStatus.Success,
                           NameValueCollection operationParameters = null)
        {
            // Metric("query", 12, "ms") writes [query][Success][12][ms][]. A null unit or null
            // parameter collection leaves its brackets empty.
            const string format = "[{0}][{1}][{2}][{3}][{4}]";

            if (operationStatus >= OperationStatus.Failed)
            {
                _logger.InfoFormat(format, metricName, operationStatus, value, unit, GetParameterString(operationParameters));
            }
            else
            {
                _logger.InfoFormat(format, metricName, operationStatus, value, unit, GetParameterString(operationParameters));
            }
            
        }

        public T Metric<T>(string metricName, Func<T> measureFunc, NameValueCollection operationParameters = null)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var returnValue = measureFunc();
                // The time is read after measureFunc returns, so it covers only the delegate.
                // ElapsedMilliseconds is a whole number, so a 0.4 ms call logs 0.
                Metric(metricName, sw.ElapsedMilliseconds, "ms", OperationStatus.Success, operationParameters);

                return returnValue;
            }
            catch(Exception ex)
            {
                if(operationParameters == null)
                {
                    operationParameters = new NameValueCollection();
                }

                // A collection passed in by the caller keeps this "exception" entry after the
                // call. Reusing it for a second failure adds a second value under the same key,
                // and the log line shows both joined by a comma.
                operationParameters.Add("exception", ex.ToString());
                Metric(metricName, sw.ElapsedMilliseconds, "ms", OperationStatus.Failed, operationParameters);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public void Metric(string metricName, Action measureFunc, NameValueCollection operationParameters = null)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                measureFunc();
                Metric(metricName, sw.ElapsedMilliseconds, "ms", OperationStatus.Success, operationParameters);
            }
            catch(Exception ex)
            {
                if(operationParameters == null)
                {
                    operationParameters = new NameValueCollection();
                }

                operationParameters.Add("exception", ex.ToString());
                Metric(metricName, sw.ElapsedMilliseconds, "ms", OperationStatus.Failed, operationParameters);
                throw;
            }
        }

        private string GetParameterString(NameValueCollection nvc)
        {
            if(nvc == null)
            {
                return null;
            }
 
            List<string> kvList = new List<string>();
            foreach (string key in nvc.AllKeys)
            {
                // this will return a array contains all the values assoicated with the key
                // therefore we need to make sure the value is not null
                string[] values = nvc.GetValues(key);
                if (values == null)
                {
                    values = new[] {""};
                }
                // Values are comma-joined before encoding, so {a: [1,2], b: [x y]} becomes
                // a=1%2c2&b=x+y. A key whose value list is null is written as "key=".
                string keyValue = String.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(String.Join(",", values)));
                kvList.Add(keyValue);
            }
 
            return String.Join("&", kvList);
        }
    }
}
