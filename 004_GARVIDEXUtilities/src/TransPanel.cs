using System.Windows.Forms;

namespace GARVIDEX.Utilities
{
	/// <summary>
	/// Description of TransPanel.
	/// </summary>
	public class TransPanel : Panel
	{
    public TransPanel()
    {
        
    }

    protected override CreateParams CreateParams 
    {
        get 
        {
            // Extended window style flag; OR-ing it keeps the styles the base Panel already sets.
            const int WS_EX_TRANSPARENT = 0x20;

            CreateParams cp = base.CreateParams;
            //This changes the extended windows style to WS_EX_TRANSPARENT
            //which is what makes the panel see through.
            cp.ExStyle |= WS_EX_TRANSPARENT;
            return cp;
        }
    }

    //this is the overridden painting code, leave empty so we dont need to deal with
    //resources that dont work on mono in the transparency!
    protected override void OnPaintBackground(PaintEventArgs e)
    {

    }
	}
	
}
