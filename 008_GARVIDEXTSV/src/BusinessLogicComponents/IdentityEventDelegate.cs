/*
 * Handler shape for identity events; IGui.IdentityEvent matches it exactly.
 */
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public delegate void IdentityEventDelegate(object owner, IdentityEventArgs e);
}
