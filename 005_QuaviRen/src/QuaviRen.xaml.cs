using System.Windows;
using System.Windows.Controls;

namespace QuaviRen
{
    /// <summary>
    /// Interaction logic for QuaviRen.xaml
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        /// <summary>
        /// Only loads the empty XAML layout. This control has no behavior of its own.
        /// </summary>
        public UserControl1()
        {
            this.InitializeComponent();
        }
    }
}
