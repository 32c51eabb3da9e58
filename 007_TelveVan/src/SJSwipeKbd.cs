using System.Windows.Forms;

namespace TelveVan
{
	/// <summary>
	///   SJSwipeKbd reads a card from a keyboard-wedge swipe reader, which types the card's tracks
	///   followed by Enter.
	/// </summary>
	internal static class SJSwipeKbd
	{
		/// <summary>
		///   Shows a small window that takes the typed swipe, hidden, until Enter or timeoutSeconds.
		/// </summary>
		/// <returns>The track two data with its sentinels, or "" on timeout or unreadable data.</returns>
		public static string ReadTrackTwoData(uint timeoutSeconds)
		{
			Form form = new Form();
			form.Text = "Please swipe card";
			form.TopMost = true;
			form.StartPosition = FormStartPosition.CenterScreen;
			form.ClientSize = new System.Drawing.Size(300, 30);
			TextBox box = new TextBox();
			box.Dock = DockStyle.Fill;
			box.PasswordChar = '*';
			box.KeyPress += delegate(object sender, KeyPressEventArgs e)
			{
				if (e.KeyChar == '\r')
					form.DialogResult = DialogResult.OK;
			};
			form.Controls.Add(box);
			Timer timer = new Timer();
			timer.Interval = (int)timeoutSeconds * 1000;
			timer.Tick += delegate { form.DialogResult = DialogResult.Cancel; };
			timer.Start();
			DialogResult result = form.ShowDialog();
			timer.Dispose();
			form.Dispose();
			if (result != DialogResult.OK)
				return "";
			return RetailLib.GetTrackTwo(box.Text) ?? "";
		}
	}
}
