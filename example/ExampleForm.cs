using System;
using System.Windows.Forms;

namespace CydeNix.Example
{
	/// <summary>
	/// A form whose File menu sends the file named in its text box to a Send To entry.
	/// </summary>
	public class ExampleForm : Form
	{
		protected TextBox m_pFileBox;

		public ExampleForm(String sFileName)
		{
			MenuItem miSendTo = new MenuItem("Send To");
			this.Menu = new MainMenu(new MenuItem[] { new MenuItem("&File", new MenuItem[] { miSendTo }) });
			this.Text = "Send To example";

			m_pFileBox = new TextBox();
			m_pFileBox.Dock = DockStyle.Top;
			m_pFileBox.Text = sFileName;
			this.Controls.Add(m_pFileBox);

			// The Send To item takes the placeholder's place, and its handler names the file to send.
			new SendToMenuItem().Replace(miSendTo, new EventHandler(SendToClick));
		}

		protected void SendToClick(Object sender, EventArgs e)
		{
			((SendToClickEventArgs)e).FileName = m_pFileBox.Text;
		}

		[STAThread]
		public static void Main(String[] args)
		{
			Application.Run(new ExampleForm(args.Length > 0 ? args[0] : ""));
		}
	}
}
