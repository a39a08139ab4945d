using System.Windows;

namespace FENRONIX
{
    public partial class App : Application
    {
    }
}
