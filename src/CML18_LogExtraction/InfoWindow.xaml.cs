/*
 * Code-behind for a window that shows the fixed version text 01.00.00 and closes on its button
 * click.
 */
using System.Windows;

namespace CML18_LogExtraction
{
    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();

            tbVersion.Text = "01.00.00";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
