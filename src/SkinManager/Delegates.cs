namespace SkinManager
{
	public delegate void DownloadUpdateHandler(Download dl);
}
