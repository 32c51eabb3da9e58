/*
 * Carries one door state, open or shut, fixed when the object is built, since the setter is
 * private.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public class DoorStatusChangeEventArgs
    {
        public DoorStatusChangeEventArgs(bool status)
        {
            DoorOpen = status;
        }

        private bool _doorOpen;

        public bool DoorOpen
        {
            get
            {
                return _doorOpen;
            }
            private set
            {
                _doorOpen = value;
            }
        }
    }
}
