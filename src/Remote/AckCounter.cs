using System;

namespace Remote
{
	/// <summary>
	/// A very simple class that implements a lock counter that allows us 
	/// to simulate synchronous communications over our asynchronous TCP/IP
	/// channel.  A host that expects a reply will inc() this class before 
	/// sending a command.  If the reply doesn't arrive within a timeout, the
	/// thread will dec() this counter and fail out of it's loop.  When the
	/// remote handheld replies, a thread will be waiting in the 
	/// alertResponse() routine.  This will call dec() also.  When the thread
	/// notices that dec() has driven the counter to 0, it will process the 
	/// command.  
	/// 
	/// The upshot of all of this is that while a host thread is waiting for 
	/// a response from the handheld, any other commands sent (via a call to
	/// RemoteForm.send() will be queued up until we get back the reply.
	/// </summary>
	public class AckCounter
	{
		private int count;

		/// <summary>
		/// Suspend
		/// </summary>
		/// <returns>current count</returns>
		public int dec()
		{
            // Clamped at zero so that an extra dec() cannot drive the count negative. Otherwise a
            // later inc() could return 0 or less and Locked would stay false while a host waits.
            count = Math.Max(0, count-1);
            return count;
		}

		/// <summary>
		/// Signal/resume
		/// </summary>
		/// <returns>current count</returns>
		public int inc()
		{
			// Returns the new count, so a result of 1 means this caller is the only one waiting.
			count++;
			return count;
		}
	
		/// <summary>
		/// Reset (drive counter back to 0) for initialization
		/// </summary>
		public void reset()
		{
			count=0;
		}

		/// <summary>
		/// True if there is a thread waiting for something
		/// </summary>
		public bool Locked
		{
			get { return count>0; }
		}
    }
}
