/*
 * Turns keyboard and mouse events into commands for the handheld, sent through the RemoteForm
 * passed to the constructor. ControlKeyPress maps special keys to hard-key, direction, jog and
 * update commands. CharKeyPress forwards ordinary characters. The two share blockKeyPress, so a
 * numpad +/- that was sent as a navigation command is not also sent as a character. The mouse
 * methods share needPenUp, so a pen-up is sent only after MouseDown has sent a pen-down that was
 * not followed by a click.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Remote
{
	/// <summary>
	/// Our class to help us handle keyboard and mouse events.
	/// </summary>
	public class ScreenInputHandler
	{
		private RemoteForm form;
		/// <summary>
		/// Set by ControlKeyPress for numpad Add/Subtract and cleared by the next CharKeyPress,
		/// which drops that one character.
		/// </summary>
		private bool blockKeyPress;
		/// <summary>
		/// True between MouseDown and the MouseUp or MouseClick that follows it.
		/// </summary>
		private bool needPenUp;

		public ScreenInputHandler(RemoteForm form)
		{
			this.form = form;
		}

        /// <summary>
        /// Returns true when the key was turned into a command, and false for any unmapped key and
        /// for Shift with numpad +/-.
        /// </summary>
        public bool ControlKeyPress(Keys key, Keys modifiers)
        {
            switch (key)
            {
                case Keys.Home:
                    // home key
                    form.sendHomeKey();
                    break;

                case Keys.F1:
                    // Applications key
                    form.sendHardKey(1);
                    break;

                case Keys.F2:
                    // Contacts key
                    form.sendHardKey(2);
                    break;

                case Keys.F3:
                    // Calendar key
                    form.sendHardKey(3);
                    break;

                case Keys.F4:
                    // Mail key
                    form.sendHardKey(4);
                    break;

                case Keys.F5:
                    // update display
                    form.sendUpdate();
                    break;

                case Keys.F9:
                    // Menu key
                    form.sendMenuKey();
                    break;

                case Keys.F10:
                    // Find key
                    form.sendFindKey();
                    break;

                case Keys.Left:
                    // Shift is tested before Control, so Shift+Ctrl+Left sends a Selection move,
                    // not a Navigation move.
                    if ((modifiers & Keys.Shift) == Keys.Shift)
                    {
                        form.sendDirectionKey(DirectionType.Left, DirectionModifier.Selection);
                    }
                    else if ((modifiers & Keys.Control) == Keys.Control)
                    {
                        form.sendDirectionKey(DirectionType.Left, DirectionModifier.Navigation);
                    }
                    else
                    {
                        form.sendDirectionKey(DirectionType.Left, DirectionModifier.Default);
                    }
                    break;

                case Keys.Right:
                    if ((modifiers & Keys.Shift) == Keys.Shift)
                    {
                        form.sendDirectionKey(DirectionType.Right, DirectionModifier.Selection);
                    }
                    else if ((modifiers & Keys.Control) == Keys.Control)
                    {
                        form.sendDirectionKey(DirectionType.Right, DirectionModifier.Navigation);
                    }
                    else
                    {
                        form.sendDirectionKey(DirectionType.Right, DirectionModifier.Default);
                    }
                    break;

                case Keys.Up:
                    // Up and Down have no Selection variant, so Shift alone gives the Default
                    // modifier.
                    if ((modifiers & Keys.Control) == Keys.Control)
                    {
                        form.sendDirectionKey(DirectionType.Up, DirectionModifier.Navigation);
                    }
                    else
                    {
                        form.sendDirectionKey(DirectionType.Up, DirectionModifier.Default);
                    }
                    break;

                case Keys.Down:
                    if ((modifiers & Keys.Control) == Keys.Control)
                    {
                        form.sendDirectionKey(DirectionType.Down, DirectionModifier.Navigation);
                    }
                    else
                    {
                        form.sendDirectionKey(DirectionType.Down, DirectionModifier.Default);
                    }
                    break;

                case Keys.Subtract:
                    // Returning false without setting blockKeyPress lets the character reach
                    // CharKeyPress and be sent as plain text.
                    if ((modifiers & Keys.Shift) == Keys.Shift)
                        return false;

                    // Set before sending, so the character event for this same key press is
                    // swallowed in CharKeyPress.
                    blockKeyPress = true;
                    form.sendJogKey(JogType.Back);
                    break;

                case Keys.Add:
                    if ((modifiers & Keys.Shift) == Keys.Shift)
                        return false;

                    blockKeyPress = true;
                    form.sendDirectionKey(DirectionType.Center, DirectionModifier.Navigation);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public void CharKeyPress(char key)
        {
            // block this key - since we sent it as a directional key
            if (blockKeyPress)
            {
                // Only one character is dropped; the flag is cleared so the next key passes
                // through.
                blockKeyPress = false;
                return;
            }

            // replace enter key with line feed
            switch (key)
            {
                case '\r':
                    // Enter arrives as carriage return (13) and is sent to the device as line feed
                    // (10).
                    key = (char)10;
                    break;
            }

            // all other keys, pass through
            form.sendKey(key);
        }

		/// <summary>
		/// Mouse tap on the screen
		/// </summary>
		public void MouseClick(int x, int y)
		{
            Point p;

            p=new Point(x,y);
            // Converts window pixels to device coordinates using the form's scale;
            // PresentationForm's override multiplies that scale by its own pRatio first.
            form.toDeviceCoordinates(ref p, form.GetScale());
            byte[] bytes = new byte[4];

            // The payload is 4 bytes: X in bytes 0–1 and Y in bytes 2–3, each as a 16-bit value.
            net.storeint16B(bytes, 0, (uint) p.X);
            net.storeint16B(bytes, 2, (uint) p.Y);
            // A tap goes through sendAndWait, while MouseDown's pen-down goes through plain send.
            form.sendAndWait(
                new CommandToHandheldPacket(MinorMessageType.ScreenTap, bytes));
			// Clearing the flag means a MouseUp after a click sends no pen-up.
			needPenUp = false;
		}

		public void MouseDown(int x, int y)
		{
            Point p;

            p=new Point(x,y);
            form.toDeviceCoordinates(ref p, form.GetScale());
            byte[] bytes = new byte[4];

            net.storeint16B(bytes, 0, (uint)p.X);
			net.storeint16B(bytes, 2, (uint)p.Y);

			form.send(new CommandToHandheldPacket(
                          MinorMessageType.PenDown, bytes));
			needPenUp = true;
		}

		public void MouseUp()
		{
			if (needPenUp)
			{
				// The first pen-up goes through sendAndWait. After a 10 ms pause a second pen-up
				// is sent with plain send, so each release sends PenUp twice.
				form.sendAndWait(
                    new CommandToHandheldPacket(MinorMessageType.PenUp));

				try { System.Threading.Thread.Sleep(10); }
				catch (Exception){}
				
				form.send(
                    new CommandToHandheldPacket(MinorMessageType.PenUp));

				// Reset only after both pen-ups are sent, so a repeated MouseUp sends nothing.
				needPenUp = false;
			}
		}
	}
}
