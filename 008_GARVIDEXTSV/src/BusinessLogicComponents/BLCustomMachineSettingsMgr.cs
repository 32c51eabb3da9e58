/*
 * Gives access to custom machine settings as string key/value pairs by passing each call to
 * CustomMachineSettingsMgr's static methods, behind the ICustomMachineSettings interface. The
 * constructor configures log4net, and only fetches are logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLCustomMachineSettingsMgr : ICustomMachineSettings
    {
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public BLCustomMachineSettingsMgr()
        {
            XmlConfigurator.Configure();

            _log.Debug("::BLCustomMachineSettingsMgr()");

        }

        /// <summary>
        /// Passes key and dflt through unchanged, so the value returned, including any fallback to
        /// dflt, is decided by CustomMachineSettingsMgr. The value is logged at debug level before
        /// it is returned.
        /// </summary>
        public string FetchSettingByKey(string key, string dflt = null)
        {
            var val = CustomMachineSettingsMgr.FetchCustomMachineSettingByKey(key, dflt);
            _log.DebugFormat("FetchSettingByKey {0} = {1}", key, val);
            return val;
        }

        /// <summary>
        /// Returns the int from the database layer unchanged, with no logging.
        /// </summary>
        public int UpdateCustomMachineSettingByKey(string key, string value)
        {
            return CustomMachineSettingsMgr.UpdateCustomMachineSettingByKey(key, value);

        }

        public IEnumerable<Tuple<string, string>> GetAll()
        {
            return CustomMachineSettingsMgr.GetAll();
        }
    }
}
