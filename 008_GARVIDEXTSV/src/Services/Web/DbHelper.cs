using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.Services.Web
{
    /// <summary>
    /// Keeps named configuration values among the custom machine settings.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// False when no setting of that name was changed.
        /// </summary>
        public static bool SetConfigValueByName(string name, int value)
        {
            return CustomMachineSettingsMgr.UpdateCustomMachineSettingByKey(name, value.ToString()) > 0;
        }
    }
}
