using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelveVan
{
	/// <summary>
	///   SJSplashWindow shows the operator a one-line status message in a small borderless window.
	///   It appears with the first message; a message said with a display time stays up at least
	///   that long, which SoftClose waits for.
	/// </summary>
	internal sealed class SJSplashWindow
	{
		private Form form;
		private Label label;
		private DateTime closeNotBefore = DateTime.MinValue;

		/// <summary>
		///   Shows message in place of the current one, for at least ms milliseconds.
		/// </summary>
		public void Say(int ms, string message)
		{
			if (form == null)
			{
				form = new Form();
				form.FormBorderStyle = FormBorderStyle.FixedSingle;
				form.ControlBox = false;
				form.ShowInTaskbar = false;
				form.TopMost = true;
				form.StartPosition = FormStartPosition.CenterScreen;
				form.ClientSize = new Size(400, 60);
				label = new Label();
				label.Dock = DockStyle.Fill;
				label.TextAlign = ContentAlignment.MiddleCenter;
				form.Controls.Add(label);
				form.Show();
			}
			label.Text = message;
			form.Refresh();
			closeNotBefore = DateTime.Now.AddMilliseconds(ms);
		}

		/// <summary>
		///   Appends text to the current message, e.g. a progress dot.
		/// </summary>
		public void Add(int ms, string text)
		{
			Say(ms, (label == null ? "" : label.Text) + text);
		}

		/// <summary>
		///   Closes the window once the last message has been shown for its time.
		/// </summary>
		public void SoftClose()
		{
			while (form != null && DateTime.Now < closeNotBefore)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
			}
			Close();
		}

		public void Close()
		{
			if (form != null)
				form.Close();
			form = null;
		}
	}
}
