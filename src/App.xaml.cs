using System.Windows;

namespace NCS_M_Parametrization
{
    public partial class App : Application
    {
    }
}
