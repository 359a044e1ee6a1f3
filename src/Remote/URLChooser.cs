using System;

namespace Remote
{
	/// <summary>
	/// Asks for the address of the web page shown on the backdrop
	/// </summary>
	public class URLChooser : MessageForm
	{
		public URLChooser()
		{
			Name = "URLChooser";
			Text = "Web Page";
			promptLabel.Text = "Address of the web page:";
			// Lets the address run to 32767 characters.
			messageBox.MaxLength = 32767;
		}

		public string URL
		{
			get { return messageBox.Text; }
			set { messageBox.Text = value; }
		}
	}
}
