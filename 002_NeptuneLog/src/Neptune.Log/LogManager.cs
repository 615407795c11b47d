/*
 * Sets up one log4net repository named after the current process and hands out loggers and metric
 * loggers from it. The static constructor exports LogPath, AppName, HostIp and Source, then
 * configures the repository. It uses either the application config file alone, or that file's
 * log4net section with appenders from a log4net.config in the root folder added. Loggers are
 * created once per name and cached, and the three well-known ones are built lazily under one lock.
 * FlushLog pushes out events held by buffering appenders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using log4net.Util;
using Neptune.Log.Impl;

namespace Neptune.Log
{
    public class LogManager
    {
        private static ILog _actionLogger;
        private static ILog _errorLogger;
        private static IQosMetric _metricLogger;
        private static Dictionary<string, ILog> _loggerDict = new Dictionary<string, ILog>();
        private static Dictionary<string, IQosMetric> _metricsDict = new Dictionary<string, IQosMetric>();
        private static object LogInitLock = new object();


        static LogManager()
        {
            // This name is the key that every later GetLogger, GetMetricLogger and FlushLog call
            // uses to reach the repository.
            RepositoryName = Process.GetCurrentProcess().ProcessName;

            String logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Neptune");

            // Any failure during setup, such as unreadable XML, is swallowed and leaves the
            // repository without this configuration.
            try
            {
                var logRepository = log4net.LogManager.CreateRepository(RepositoryName);

                // These are set before configuring, so the XML can refer to these values.
                Environment.SetEnvironmentVariable("LogPath", logPath);
                Environment.SetEnvironmentVariable("AppName", CommonUtil.GetApplicationName());
                //set global property
                GlobalContext.Properties["HostIp"] = CommonUtil.GetLocalIp();
                GlobalContext.Properties["Source"] = CommonUtil.GetApplicationName();

                string logDbConnString;
                XmlElement extraConfigElement = LoadLogConfigElement(out logDbConnString);

                // Null means either no log4net.config was found or the application config has no
                // log4net section.
                if (extraConfigElement != null)
                {
                    XmlConfigurator.Configure(logRepository, extraConfigElement);
                }
                else
                {
                    XmlConfigurator.Configure(logRepository);
                }
            }
            catch { }
        }

        public static ILog ActionLogger
        {
            get
            {
                // The unlocked test skips the lock once the logger exists. The locked retest stops
                // two threads that both saw null from each creating one.
                if (_actionLogger == null)
                {
                    lock (LogInitLock)
                    {
                        if (_actionLogger == null)
                        {
                            _actionLogger = GetLogger("ActionLogger");
                        }
                    }
                }
                return _actionLogger;
            }
        }

        public static ILog ErrorLogger
        {
            get
            {
                if (_errorLogger == null)
                {
                    lock (LogInitLock)
                    {
                        if (_errorLogger == null)
                        {
                            _errorLogger = GetLogger("ErrorLogger");
                        }
                    }
                }
                return _errorLogger;
            }
        }
        public static IQosMetric MetricLogger
        {
            get
            {
                if (_metricLogger == null)
                {
                    lock (LogInitLock)
                    {
                        if (_metricLogger == null)
                        {
                            _metricLogger = GetMetricLogger("MetricLogger");
                        }
                    }
                }
                return _metricLogger;
            }
        }

        public static string RepositoryName { get; private set; }

        public static string CurrentUser { get; set; }


        public static ILog GetLogger(string logName)
        {
            // A new name gets one Debug line and a cached wrapper, and later calls return that
            // same instance. The logger and metric caches are separate.
            if (_loggerDict.ContainsKey(logName) == false)
            {
                var log4netLogger = log4net.LogManager.GetLogger(RepositoryName, logName);
                log4netLogger.Debug("Logger initialized");
                _loggerDict[logName] = new Log4netWrapper(log4netLogger);
            }
            return _loggerDict[logName];
        }
        public static IQosMetric GetMetricLogger(string logName)
        {
            if (_metricsDict.ContainsKey(logName) == false)
            {
                var log4netLogger = log4net.LogManager.GetLogger(RepositoryName, logName);
                log4netLogger.Debug("Logger initialized");
                _metricsDict[logName] = new Log4netMetic(log4netLogger);
            }
            return _metricsDict[logName];
        }
        public static void FlushLog()
        {
            // Only BufferingAppenderSkeleton appenders hold events in memory, so only they are
            // flushed.
            var rep = log4net.LogManager.GetRepository(RepositoryName);
            foreach (var appender in rep.GetAppenders())
            {
                var bufferedAppender = appender as BufferingAppenderSkeleton;
                if(bufferedAppender != null)
                {
                    bufferedAppender.Flush();
                }
            }
        }

        private static XmlElement LoadLogConfigElement(out string logDbConnString)
        {
            logDbConnString = "";

            string logConfigPath = Path.Combine(CommonUtil.GetRootFolder(), "log4net.config");
            if (!File.Exists(logConfigPath))
            {
                return null;
            }



            var logConfigXml = new XmlDocument();
            // With no resolver, DTDs and external entities named in the file are not fetched.
            logConfigXml.XmlResolver = null;
            logConfigXml.Load(logConfigPath);

            //log connection string
            var node = logConfigXml.SelectSingleNode("/configuration/connectionStrings/add[@name=\"LogDbConnString\"]");
            if (node != null)
            {
                logDbConnString = node.Attributes["connectionString"].Value;
            }

            //appenders
            var appendersInLogConfig = logConfigXml.SelectNodes("/configuration/log4net/appender");

            var currentConfigXml = new XmlDocument();
            currentConfigXml.XmlResolver = null;
            // The appenders from log4net.config are appended after the existing children of the
            // application config's log4net section.
            currentConfigXml.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var parentNode = currentConfigXml.SelectSingleNode("/configuration/log4net");
            if(parentNode != null)
            {
                foreach (XmlNode appender in appendersInLogConfig)
                {
                    var m = currentConfigXml.ImportNode(appender, true);
                    parentNode.AppendChild(m);
                }
            }
            else
            {
                return null;
            }

            // Only the merged children are copied, so attributes on the original log4net element
            // are dropped.
            var extraConfig = logConfigXml.CreateElement("log4net");
            extraConfig.InnerXml = parentNode.InnerXml;
            return extraConfig;
        }
    }



}
