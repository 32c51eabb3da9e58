/*
 * Screen names that DetermineNextWindow matches against.
 */
namespace GARVIDEX.TSV.CustomModules.TSVFlashGUI
{
	public class Screens
	{
		public const string MainWindow = "MainWindow";
        public const string ConfigWindow = "ConfigWindow";
	}
}
