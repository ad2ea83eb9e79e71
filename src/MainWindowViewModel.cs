/*
 * Holds an observable list of child view models for the main window, filled at construction with
 * one Sensor_ViewModel.
 */
using System.Collections.ObjectModel;

namespace NCS_M_Parametrization.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        public ObservableCollection<ViewModelBase> ViewModels { get; } = new ObservableCollection<ViewModelBase>();

        public MainWindowViewModel()
        {
            ViewModels.Add(new Sensor_ViewModel());
        }
    }
}
