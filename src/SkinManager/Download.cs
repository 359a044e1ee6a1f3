using System;
using System.Threading;
using System.Net;
using System.IO;

namespace SkinManager
{
	/// <summary>
	/// Represents a download.
	/// </summary>
	public class Download
	{
		/// <summary>The buffer size for downloading.</summary>
		private const int BufferSize=8192;

		private static int count=1;

		private SkinManager skinManager;
		private int type;
		private string url;
		private string target;
		private string tmpTarget;
		private string username;
		private string password;
		private string domain;
		private long size;
		private long progress;
		private bool abort;
		private WebRequest request;
		private WebResponse response;
		private Stream inStream;
		private FileStream outStream;
		private Thread thread;
		private Exception error;

		/// <summary>
		/// Constructs a new Download.
		/// </summary>
		/// <param name="url">The download URL.</param>
		/// <param name="target">The download target (output) file.</param>
		public Download(SkinManager sm,int type,string url,string target) : this(sm,type,url,target,null,null)
		{

		}

		/// <summary>
		/// Constructs a new Download.
		/// </summary>
		/// <param name="sm">The SkinManager to which this Download belongs</param>
		/// <param name="type">The download type.</param>
		/// <param name="url">The download URL.</param>
		/// <param name="target">The download target (output) file.</param>
		/// <param name="username">The username to use for authenticated
		/// connections, or <q>null</q> for none.</param>
		/// <param name="password">The authentication password to be used.
		/// </param>
		public Download(SkinManager sm,int type,string url,string target,
			string username,string password) : this(sm,type,url,target,username,password,null)
		{

		}

		/// <summary>
		/// Constructs a new Download.
		/// </summary>
		/// <param name="sm">The SkinManager to which this Download belongs</param>
		/// <param name="type">The download type.</param>
		/// <param name="url">The download URL.</param>
		/// <param name="target">The download target (output) file.</param>
		/// <param name="username">The username to use for authenticated
		/// connections, or <q>null</q> for none.</param>
		/// <param name="password">The authentication password to be used.
		/// </param>
		/// <param name="domain">The authentication domain, or null to use
		/// the default domain.</param>
		public Download(SkinManager sm,int type,string url,string target,
			string username,string password,string domain)
		{
			this.skinManager=sm;
			this.type=type;
			this.url=url;
			this.target=target;
			this.username=username;
			this.password=password;
			this.domain=domain;

			// The temporary file sits beside the full target path, so the final move stays within
			// one directory.
			this.target=target=Path.GetFullPath(target);
			tmpTarget=target+".tmp";
			string parentDir=Path.GetDirectoryName(tmpTarget);

			if(!Directory.Exists(parentDir))
				Directory.CreateDirectory(parentDir);

			// This clears a leftover .tmp from an earlier run, even if it is read-only. The file
			// is created here, before Start is ever called.
			ForceDelete(tmpTarget);
			outStream=File.Create(tmpTarget,BufferSize);
		}

		// remove a file regardless of its attributes
		private static void ForceDelete(string file)
		{
			if(File.Exists(file))
			{
				FileAttributes attr=File.GetAttributes(file);
				// File.Delete refuses read-only files, so the flag is cleared first.
				if((attr&FileAttributes.ReadOnly)==FileAttributes.ReadOnly)
					File.SetAttributes(file,attr&(~FileAttributes.ReadOnly));
				File.Delete(file);
			}
		}

		/// <summary>
		/// Gets the download type.
		/// </summary>
		public int Type
		{
			get { return type; }
		}

		/// <summary>
		/// Gets the download URL.
		/// </summary>
		public string URL
		{
			get { return url; }
		}

		/// <summary>
		/// Gets the download target.
		/// </summary>
		public string Target
		{
			get { return target; }
		}

		/// <summary>
		/// Gets the size of the file being downloaded, in bytes, as reported
		/// by the server.
		/// </summary>
		public long Size
		{
			get { return size; }
		}

		/// <summary>
		/// Gets the current <q>progress</q> the download has made (in
		/// bytes downloaded).
		/// </summary>
		public long Progress
		{
			get { return progress; }
		}

		/// <summary>
		/// Gets a value indicating whether this download was aborted.
		/// </summary>
		public bool Aborted
		{
			get { return abort; }
		}

		/// <summary>
		/// Gets the error (if any) that caused the download to fail.
		/// </summary>
		public Exception Error
		{
			get { return error; }
		}

		/// <summary>
		/// Starts the download.
		/// </summary>
		public void Start()
		{
			// Once aborted, a download can't be restarted.
			if(!abort)
			{
				thread=new Thread(new ThreadStart(read));
				// The static counter only numbers thread names across all downloads.
				thread.Name="Download "+count;
				// A background thread won't keep the process alive on exit.
				thread.IsBackground=true;
				thread.Start();
				count++;
			}
		}

		/// <summary>
		/// Aborts the download.
		/// </summary>
		public void Abort()
		{
			abort=true;
			cleanup();
			// The .tmp file is deleted only after cleanup has closed the stream that holds it
			// open.
			ForceDelete(tmpTarget);

			// if our network request is blocked, interrupt it
			if(thread!=null && thread.ThreadState==ThreadState.WaitSleepJoin)
				thread.Interrupt();

			try
			{
				// Abort may run on the download thread, so the update is marshalled to the form
				// and skipped once the form is gone. Failures are only logged, so Abort never
				// throws.
				if(!skinManager.IsDisposed)
					skinManager.Invoke(new DownloadUpdateHandler(skinManager.DownloadUpdate),
						new object[] { this });
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message+"\n"+ex.StackTrace);
			}
		}

		// shutdown streams, sever connections, etc...
		private void cleanup()
		{
			if(outStream!=null)
				outStream.Close();

			if(inStream!=null)
				inStream.Close();

			if(response!=null)
				response.Close();

			// The request is aborted only on abort; a finished download just closes the response.
			if(request!=null && abort)
				request.Abort();

			// Nulling the fields makes a second cleanup call do nothing.
			this.outStream=null;
			this.inStream=null;
			this.response=null;
			this.request=null;
		}

		private void read()
		{
			byte[] buffer=new byte[BufferSize];
			int count=0;

			try
			{
				request=WebRequest.Create(url);

				if(username!=null && password!=null)
				{
					request.PreAuthenticate=true;

					if(domain==null)
						request.Credentials=new NetworkCredential(username,password);
					else
						request.Credentials=new NetworkCredential(username,password,domain);
				}

				response=request.GetResponse();
				size=response.ContentLength;
				inStream=new BufferedStream(response.GetResponseStream(),BufferSize);

				// A negative size means the length is unknown, so reading runs until
				// end-of-stream.
				while(!abort && (progress<size || size<0))
				{
					if(inStream==null)
						throw new Exception("unable to get the response stream");

					count=inStream.Read(buffer,0,BufferSize);

					if(count==0)
					{
						// end-of-stream: the end of a download of unknown size, else the connection closed too early
						if(size>=0)
							throw new Exception("the connection closed after "+progress+" of "+size+" bytes");
						// For example, after 5000 bytes of unknown length, size becomes 5000. That
						// triggers the move below and ends the loop.
						size=progress;
					}

					outStream.Write(buffer,0,count);
					progress+=count;

					// The old target is replaced only once every byte has arrived.
					if(progress==size)
					{
						outStream.Flush();
						outStream.Close();
						ForceDelete(target);
						File.Move(tmpTarget,target);
					}

					if(size>=0)	// the progress is shown once the size is known
						skinManager.Invoke(new DownloadUpdateHandler(skinManager.DownloadUpdate),
							new object[] { this });
				}

				cleanup();
			}
			catch(Exception ex)
			{
				// Errors raised by the abort itself are ignored. Any other error is recorded, and
				// Abort removes the .tmp file and notifies the form.
				if(!abort)
				{
					this.error=ex;
					Abort();
				}
			}
		}
	}
}
