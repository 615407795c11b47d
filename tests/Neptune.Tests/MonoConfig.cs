using System.Configuration;
using System.Reflection;
using Neptune.Log;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here for frameworks that lack it. The compiler recognises the attribute by its full
    /// name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Neptune.Tests
{
    static class MonoConfig
    {
        // Under Mono a test domain has no entry assembly, so CommonUtil asks System.Web's BuildManager,
        // which swaps ConfigurationManager over to web.config once; put the test's .config back before anything reads it.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepAppConfig()
        {
            // On a runtime without this field, field is null and the restore below does nothing.
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var appConfig = field?.GetValue(null);
            // Called only for its side effect on ConfigurationManager.
            CommonUtil.GetApplicationName();
            field?.SetValue(null, appConfig);
        }
    }
}
