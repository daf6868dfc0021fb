/*
 * Code-behind for a window that builds its XAML content and closes itself when its button is
 * clicked.
 */
using System.Windows;

namespace CML18_LogExtraction
{
    /// <summary>
    /// Interaktionslogik für HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window { 
        public HelpWindow() { 
            InitializeComponent(); 
        }

        private void Button_Click(object sender, RoutedEventArgs e) { 
            this.Close(); 
        }
    }
}
