/*
 * Shows the About dialog, which closes itself when its OK button is clicked.
 */
using System.Windows;

namespace RenraLio
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
