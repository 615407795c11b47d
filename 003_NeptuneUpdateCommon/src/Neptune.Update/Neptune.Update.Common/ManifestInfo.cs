/*
 * Models an update manifest read from JSON: Parse fills the typed properties and also keeps the
 * whole JSON tree, which GetDefaultSetting and ToString then read. Parse is what sets JsonObject,
 * so those two members depend on the manifest having been created through it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Neptune.Update.Common
{
    public class ComponentInfo
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string TargetFramework { get; set; }
    }

    public class ManifestInfo
    {
        public static ManifestInfo Parse(string json)
        {
            ManifestInfo info = JsonConvert.DeserializeObject<ManifestInfo>(json);
            // The JSON is parsed a second time as a raw JObject so that keys with no matching
            // property, such as "config", stay reachable.
            info.JsonObject = JObject.Parse(json);
            return info;
        }
         
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public bool IsHost { get; set; }

        public string Version { get; set; }

        public string EntryAssembly { get; set; }

        public bool UserInteractive { get; set; }

        public IList<ComponentInfo> Components { get; set; }

        public string Stage { get; set; }

        public Newtonsoft.Json.Linq.JObject JsonObject { get; set; }

        public T GetDefaultSetting<T>(string name) where T : class, new()
        {
            try
            {
                // Looks up name inside the top-level "config" object while ignoring case, then
                // deserializes that value's JSON text as T; for example, "proxy" matches a "Proxy"
                // key.
                return JsonConvert.DeserializeObject<T>(((JObject)JsonObject["config"]).GetValue(name, StringComparison.OrdinalIgnoreCase).ToString());
            }
            catch (Exception)
            {
                // Any failure, such as a missing config section or key, is reported as this one
                // message naming the setting and the manifest.
                throw new Exception(string.Format("unable to load default setting '{0}' from manifest '{1}'", name, Name));
            }
        }

        public override string ToString()
        {
            return JsonObject.ToString();
        }
    }
}
