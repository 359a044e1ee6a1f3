/*
 * Decodes one HotSync information record from a byte buffer and writes its fields as text lines
 * into the inherited txt box.
 */
using System;
using System.Text;

namespace Remote
{
	/// <summary>
	/// Shows the HotSync information of the handheld device.
	/// </summary>
	public class SyncInfo : DeviceInfo
	{
		public SyncInfo()
		{
			Name="SyncInfo";
			Text="Sync Information";
		}

		public new void fill(byte[] b,int off,int len)
		{
			SyncInfoType info;
			int i;
			// The name field is 41 bytes. The text stops at the first zero byte, or takes all 41
			// bytes if there is none, and off then skips the whole field.
			for(i=0;i<41;i++)
				if(b[off+i]==0) break;
			info.name=Encoding.UTF8.GetString(b,off,i); off+=41;
			info.lastSucSync=net.makedate(b,off); off+=14;
			info.lastSync=net.makedate(b,off); off+=14;
			info.syncState=(Int16)net.makeint16B(b,off); off+=2;
			info.logLen=(int)net.makeint16B(b,off); off+=2;
			// The buffer must hold 41 + 14 + 14 + 2 + 2 = 73 bytes from off, plus logLen bytes of
			// log.
			info.log=Encoding.UTF8.GetString(b,off,info.logLen);

			txt.Text="";
			txt.Text+=string.Format("HotSync Name = {0}\r\n",info.name);
			txt.Text+=string.Format("Last Successful Sync = {0}\r\n",info.lastSucSync);
			txt.Text+=string.Format("Last Sync = {0}\r\n",info.lastSync);
			txt.Text+=string.Format("Sync State = {0}\r\n",info.syncState);
			txt.Text+=string.Format("Log:\r\n{0}\r\n",info.log.Replace("\n","\r\n"));
		}
	}
}
