/*
 * Carries one in-retail flag, set once in the constructor, because the property's setter is
 * private.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public class InRetailEventArgs
    {
        public InRetailEventArgs(bool status)
        {
            InRetail = status;
        }

        private bool _inRetail;
        public bool InRetail
        {
            get
            {
                return _inRetail;
            }
            private set
            {
                _inRetail = value;
            }
        }
    }
}
