/*
 * Retunes the running capture to another channel and file, given as "channel|path" after the
 * command word.
 */
using System;

namespace Lormedex.HDNE
{
	public class CmdHandlerSWITCH : ICommandHandler
	{
		private string _channelNo;
		private string _filePath;

		public CmdHandlerSWITCH()
		{
		}
			
		public string Command
		{
			get{  return "SWITCH";}
		}

		public string Process( string nextText, Session session)
		{
			string start = nextText.Substring( Command.Length);

			string[] p = start.Split( '|');

			_channelNo = p[0];
			_filePath = p[1].Trim();
			session.StateReset();

			Server.GetInstance().RecordStartTick = DateTime.Now.Ticks;

			if( Server.Plugin != null)
				Server.Plugin.TuneChannel( int.Parse(_channelNo), _filePath);

			return "OK";
		}
	}
}
