using System.Windows;

namespace GARVIDEX.TSV
{
    /// <summary>
    /// Interface allowing custom GUI handling.  An example of its use case would be a sponsored TSV model..
    /// </summary>
    public class CustomGUIInterface
    {
        private Window _configWindow;
        /// <summary>
        /// Window used for custom configuration GUI; null until assigned.
        /// </summary>
        public Window ConfigWindow
        {
            get { return _configWindow; }
            set { _configWindow = value; }
        }
    }
}
