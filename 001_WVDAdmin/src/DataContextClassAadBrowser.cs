using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WVDAdmin
{
    /// <summary>
    /// Binding source of the AadBrowser dialog. As in DataContextClass, setters raise nothing;
    /// PropertiesChanged refreshes every binding.
    /// </summary>
    public class DataContextClassAadBrowser : INotifyPropertyChanged
    {
        public ObservableCollection<UserGroupSelector> UsersGroups { get; set; }

        #pragma warning disable CS1591
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #pragma warning restore CS1591
        public void PropertiesChanged()
        {
            OnPropertyChanged("");
        }
    }
}
