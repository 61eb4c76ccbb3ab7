using System.Windows;

namespace SenSor_App
{
    public partial class App : Application
    {
    }
}
