using System.ComponentModel;

namespace FwUpdaterCore.Mvvm
{
    /// <summary>
    /// Base for view models whose properties the view binds to.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
