/*
 * Keeps an in-memory list of component records, each a dictionary with name, versionString and
 * buildDate keys. Register replaces the entry with the same name in place, keeping its position,
 * or appends a new one. Enumerate returns the live list.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLComponentMgr
    {
        private readonly TSVMgr _parent;

        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<Dictionary<string, string>> _components = new List<Dictionary<string, string>>();

        public BLComponentMgr(TSVMgr owner)
        {
            log4net.Config.XmlConfigurator.Configure();

            _log.Debug("::BLComponentMgr()");

            _parent = owner;
        }

        public void Register(string name, string versionString, string buildDate = "N/A")
        {
            _log.DebugFormat("Register(name = '{0}', versionString = '{1}', buildDate = '{2}'", name, versionString,
                buildDate);

            var component = new Dictionary<string, string>
            {
                {"name", name},
                {"versionString", versionString},
                {"buildDate", buildDate}
            };

            // Name matching is exact and case-sensitive; the first match is replaced and the
            // method returns, so names stay unique.
            for (var i=0; i < _components.Count; i++)
            {
                if (_components[i]["name"] != component["name"]) continue;

                _components[i] = component;
                return;
            }

            _components.Add(component);
        }

        public IEnumerable<Dictionary<string, string>> Enumerate()
        {
            // Returns the internal list itself, so later Register calls show up in it.
            return _components;
        }
    }
}
