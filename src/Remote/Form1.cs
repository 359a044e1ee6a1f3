/*
 * Shows the handheld screen in a plain window sized exactly to the screen control. InitializeGUI
 * sets the title and border, adds the screen control and builds a right-click menu from items
 * inherited from RemoteForm. resizeScreen keeps the window's client area equal to the screen size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Window used to show the handheld screen when no skin fits it
	/// </summary>
	public class Form1 : RemoteForm
	{
		public Form1(net network) : base(network)
		{
			finishInitialization();
		}

		/// <summary>
		/// GUI specific initializations for this form
		/// </summary>
		protected override void InitializeGUI()
		{
			base.InitializeGUI();

			Text = "DalveVan HandShare";
			// A fixed border and no maximize box keep the user from stretching the window away
			// from the size that resizeScreen sets.
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			Controls.Add(screen);

			MenuItem rotateItem = new MenuItem("Rotate");
			rotateItem.MenuItems.Add(rotLeftItem);
			rotateItem.MenuItems.Add(rotRightItem);
			rotateItem.MenuItems.Add(rot180Item);

			ContextMenu menu = new ContextMenu();
			menu.MenuItems.Add(messageItem);
			menu.MenuItems.Add(presModeOnItem);
			// A menu item whose text is a single hyphen is drawn by WinForms as a separator line.
			menu.MenuItems.Add(new MenuItem("-"));
			menu.MenuItems.Add(recStartItem);
			menu.MenuItems.Add(recStopItem);
			menu.MenuItems.Add(new MenuItem("-"));
			menu.MenuItems.Add(compItem);
			menu.MenuItems.Add(rotateItem);
			menu.MenuItems.Add(optionsItem);
			menu.MenuItems.Add(new MenuItem("-"));
			// The debug item is added only if RemoteMain.Debug is set when the menu is built;
			// setting it later does not add the item.
			if (RemoteMain.Debug)
			{
				menu.MenuItems.Add(debugItem);
			}
			menu.MenuItems.Add(statsItem);
			menu.MenuItems.Add(keysItem);
			menu.MenuItems.Add(aboutItem);
			menu.MenuItems.Add(new MenuItem("-"));
			menu.MenuItems.Add(exitItem);
			ContextMenu = menu;
		}

		/// <summary>
		/// The client area follows the screen exactly, with no margin. For example, prevW 160 and
		/// prevH 160 give a 160 by 160 client area.
		/// </summary>
		protected override void resizeScreen()
		{
			screen.Size = new Size(prevW, prevH);
			ClientSize = screen.Size;
		}
	}
}
