/*
 * Holds one plugin's local install state next to the inherited PluginInfo data, for binding in the
 * plugin list. The four backed properties raise PropertyChanged only when the new value differs,
 * so bound buttons and state text refresh as the view model changes them. The plain
 * auto-properties (manifest, paths, dependencies, contracts) raise nothing, so changing them after
 * binding leaves the view as it was.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Neptune.Update.Common;

namespace Neptune.Updater
{
    public class LocalPluginInfo : PluginInfo, INotifyPropertyChanged
    {
        private string _localVersion;
        private bool _canRemove;
        private bool _canUpdate;
        private PluginState _state;

        public ManifestInfo Manifest { get; set; }
        public string LocalCodePath { get; set; }
        public string LocalDataPath { get; set; }
        /// <summary>
        /// Each dependency is itself a LocalPluginInfo. UpdateHelper.UpdatePlugins lists these in
        /// its prompt, counts them and installs them before the plugin.
        /// </summary>
        public IList<LocalPluginInfo> Dependencies { get; set; } 
        public ComponentInfo LocalContract { get; set; }
        public ComponentInfo LatestContract { get; set; }

        public string LocalVersion
        {
            get { return _localVersion; }
            set
            {
                // Assigning the current value returns here, so no redundant event reaches the
                // bindings.
                if (_localVersion == value) return;
                _localVersion = value;
                RaisePropertyChanged("LocalVersion");
            }
        }

        public bool CanRemove
        {
            get { return _canRemove; }
            set
            {
                if (_canRemove == value) return;
                _canRemove = value;
                RaisePropertyChanged("CanRemove");
            }
        }

        public bool CanUpdate
        {
            get { return _canUpdate; }
            set
            {
                if (_canUpdate == value) return;
                _canUpdate = value;
                RaisePropertyChanged("CanUpdate");
            }
        }

        public PluginState State
        {
            get { return _state; }
            set
            {
                if (_state == value) return;
                _state = value;
                RaisePropertyChanged("State");
            }
        }

        /// <summary>
        /// Raises on the instance that changed; a null name is passed through unchanged.
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
