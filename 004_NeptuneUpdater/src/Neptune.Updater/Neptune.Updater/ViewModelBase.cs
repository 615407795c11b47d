/*
 * Base for the updater's view models. Subclasses supply an async Load, and get a PropertyChanged
 * helper plus an IsBusy flag that notifies only when its value actually changes.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace Neptune.Updater
{
    public abstract class ViewModelBase: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private bool _isBusy;

        public abstract Task Load();

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (value == _isBusy) return;
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }
    }
}
