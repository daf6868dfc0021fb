using System.Windows;

namespace CML18_LogExtraction
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application {
    }
}
