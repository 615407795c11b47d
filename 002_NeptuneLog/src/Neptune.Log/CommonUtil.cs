/*
 * Static helpers that find the application's name, a folder to load configuration from and a local
 * IPv4 address, with fallbacks for code hosted by ASP.NET rather than started from an executable.
 * LogManager's setup uses all three.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Compilation;
using System.Web.Hosting;
using System.IO;

namespace Neptune.Log
{
    public class CommonUtil
    {
        public static string GetApplicationName()
        {
            var assembly = GetEntryAssembly();
            // "Unknown" is returned when neither an entry assembly nor a web application assembly
            // can be found.
            var result = "Unknown";
            if (assembly != null)
            {
                result = assembly.GetName().Name;
            }
            return result;
        }
        public static Assembly GetEntryAssembly()
        {
            // Null under ASP.NET hosting. The type compiled from Global.asax is used instead, and
            // its base type, the application's HttpApplication subclass, leads to the web
            // project's assembly. Any exception there leaves the result null.
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                try
                {
                    assembly = BuildManager.GetGlobalAsaxType().BaseType.Assembly;
                }
                catch { }
            }
            return assembly;
        }


        public static string GetRootFolder()
        {
            string result = "";
            // Three sources are tried in order: the entry assembly's folder, then the hosted
            // application's bin subfolder, where its DLLs live, then the folder of the assembly
            // that called this method.
            var ea = System.Reflection.Assembly.GetEntryAssembly();
            if (ea != null)
            {
                result = Path.GetDirectoryName(ea.Location);//Can't find when you directly install in IIS, so use the appPhysicalPath
            }
            else if (!String.IsNullOrEmpty(HostingEnvironment.ApplicationPhysicalPath))
            {
                result = HostingEnvironment.ApplicationPhysicalPath;
                result = Path.Combine(result, "bin");
            }
            else
            {
                result = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
            return result;
        }

        public static string GetLocalIp()
        {
            // With no network this returns null. With a network but no IPv4 address it returns the
            // host name.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }
            string hostName = Dns.GetHostName(); //get host name
            IPAddress localAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .LastOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork); // get the last IP 

            //Ip4:192.168.1.103 Ip6:fe80::e6b9:7aff:fe8c:9185%16 -Windows Host
            if (localAddress != null)
                return localAddress.ToString();
            else
                return hostName; // can not get local IP Address and return host name
        }
    }
}
