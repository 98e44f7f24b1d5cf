/*
 * Stops the capture plugin if one exists. The reply is "OK" even when no plugin is loaded.
 */
namespace Lormedex.HDNE
{
	public class CmdHandlerSTOP : ICommandHandler
	{
		public CmdHandlerSTOP()
		{
		}
			
		public string Command
		{
			get{  return "STOP";}
		}

		public string Process( string nextText, Session session)
		{
			if( Server.Plugin != null)
				Server.Plugin.Stop();

			return "OK";
		}
	}
}
