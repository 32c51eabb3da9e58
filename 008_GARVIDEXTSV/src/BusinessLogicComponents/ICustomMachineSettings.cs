/*
 * Reads and writes machine settings as string key/value pairs. FetchSettingByKey takes an optional
 * dflt value, which is null when omitted.
 */
using System;
using System.Collections.Generic;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public interface ICustomMachineSettings
    {
        string FetchSettingByKey(string key, string dflt = null);

        int UpdateCustomMachineSettingByKey(string key, string value);

        IEnumerable<Tuple<string, string>> GetAll();
    }
}
