using System.ComponentModel;

namespace IxnoLia.UI.Controls.Explorer.ViewModel
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the property its setters name.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
