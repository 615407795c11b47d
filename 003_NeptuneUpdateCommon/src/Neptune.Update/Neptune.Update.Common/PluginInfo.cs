/*
 * Describes a plugin as offered for update: its identity, its latest version and the list of all
 * versions. Each VersionInfo records its feed, release note, stage and the components it ships,
 * using the same ComponentInfo type as the manifest.
 */
using System;
using System.Collections.Generic;

namespace Neptune.Update.Common
{
    public class PluginInfo
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public VersionInfo LatestVersion { get; set; }

        public IList<VersionInfo> Versions { get; set; }

        public string Category { get; set; }

        public bool AllowUserControl { get; set; }

        public bool IsHost { get; set; }

        public string Stage { get; set; }
    }


    public class VersionInfo
    {
        public string Feed { get; set; }

        public string Version { get; set; }

        public string ReleaseNote { get; set; }

        public string Stage { get; set; }

        public IList<ComponentInfo> Components { get; set; }
    }
}
