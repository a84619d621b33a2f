using System.Windows;

namespace StokesUI
{
    public partial class App : Application
    {
    }
}
