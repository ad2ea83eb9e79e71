/*
 * Base for view models: derived classes call OnPropertyChanged with a property name so WPF
 * bindings reread that property.
 */
using System.ComponentModel;

namespace NCS_M_Parametrization.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
