/*
 * Replies with the fixed protocol version "2.1", which is separate from Container.Version.
 */
namespace Lormedex.HDNE
{
	public class CmdHandlerVERSION : ICommandHandler
	{
		public CmdHandlerVERSION()
		{
		}

		public string Command
		{
			get{  return "VERSION";}
		}

		public string Process( string nextText, Session session)
		{
			return "2.1";
		}
	}
}
