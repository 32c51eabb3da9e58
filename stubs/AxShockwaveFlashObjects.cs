// Stand-in for AxShockwaveFlashObjects, the Flash player ActiveX control that 005's
// WFFlashPlayer hosts; written from that caller. It plays no movie: it keeps the movie's name,
// returns nothing from the movie and raises no FlashCall.
using System.ComponentModel;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;

        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }

    public class AxShockwaveFlash : Control, ISupportInitialize
    {
        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        public AxHost.State OcxState { get; set; }
        public string Movie { get; set; }

        public void LoadMovie(int layer, string url)
        {
            Movie = url;
        }

        public void Play()
        {
        }

        public void Stop()
        {
        }

        public void Rewind()
        {
        }

        public string CallFunction(string request)
        {
            return null;
        }

        public void SetReturnValue(string returnValue)
        {
        }

        public void SetVariable(string name, string value)
        {
        }

        public string GetVariable(string name)
        {
            return null;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
