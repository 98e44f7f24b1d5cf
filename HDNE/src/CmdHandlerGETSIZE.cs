/*
 * Reports the capture plugin's current file size. A zero size is reported as "200", and with no
 * plugin the reply is "0".
 */
namespace Lormedex.HDNE
{
	public class CmdHandlerGETSIZE : ICommandHandler
	{
		public CmdHandlerGETSIZE()
		{
		}


		public string Command
		{
			get{  return "GET_SIZE";}
		}

		public string Process( string nextText, Session session)
		{
			string msg = "0";

			long fSize = 0;

			if( Server.Plugin != null)
			{
				fSize = Server.Plugin.GetFileSize();

				if( fSize == 0) fSize = 200;
				msg = fSize.ToString();
			}

			return msg;
		}
	}
}
