/*
 * Replies "OK" to any NOOP text without touching server or plugin state.
 */
namespace Lormedex.HDNE
{
	public class CmdHandlerNOOP : ICommandHandler
	{
		public CmdHandlerNOOP()
		{
		}

		public string Command
		{
			get{  return "NOOP";}
		}

		public string Process( string nextText, Session session)
		{
			return "OK";
		}
	}
}
