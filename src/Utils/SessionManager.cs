/*
 * Holds one shared RealSense Session behind the static Instance. The constructor creates it.
 * CleanUp disposes and clears it, and the next Session read creates a new one.
 */
using Intel.RealSense;

namespace Creative.MinecraftScan.Utils {
	public class SessionManager 
	{
		public static SessionManager Instance { get; private set; } = new SessionManager();
		private Session session;
		public Session Session
		{
			get 
			{
				if (session == null)
					session = Session.CreateInstance();
				return session;
			}
			private set => session = value;
		}

		public SessionManager()
		{
			Session = Session.CreateInstance();
		}

		public void CleanUp() 
		{
			if (session != null)
			{
				session.Dispose();
				session = null;
			}
		}
	}
}
