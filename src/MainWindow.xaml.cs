/*
 * Creates the main window and gives its XAML bindings a new MainWindowViewModel as data context.
 */
using System.Windows;
using NCS_M_Parametrization.ViewModel;

namespace NCS_M_Parametrization
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
        }
    }
}
