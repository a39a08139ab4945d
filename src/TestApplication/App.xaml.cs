using System.Windows;

namespace FENRONIX
{
    public class App : Application
    {
    }
}
