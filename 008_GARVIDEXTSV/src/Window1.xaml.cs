/*
 * Code-behind of the main WPF window: it loads the XAML layout, and its mouse-up handler is empty.
 */
using System.Windows;
using System.Windows.Input;

namespace GARVIDEX.TSV
{
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
