namespace SkinManager
{
	///
	/// This delegate fires a download off its own thread
	/// and puts it back on to the Form's thread when it completes
	///
	public delegate void DownloadUpdateHandler(Download dl);
}
