using System.Windows;

namespace _3DReconstrucction
{
    public partial class App : Application
    {
    }
}
