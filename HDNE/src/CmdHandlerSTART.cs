/*
 * Starts a recording from a pipe-separated request and replies "OK". It also clears the cached
 * file size and restarts the record timer that RecordWatch checks.
 */
using System;
using System.Reflection;
using Frameworks.IOC.ServiceLocator;
using log4net;

namespace Lormedex.HDNE
{
	public class CmdHandlerSTART : ICommandHandler
	{
		private static readonly ILog _log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType);

		private string _tunerName;
		private string _channelNo;
		private string _tunerId;
		private string _filePath;
		private string _reqQuality;

		public CmdHandlerSTART()
		{
		}

		public string Command
		{
			get{  return "START";}
		}

		public string Process( string nextText, Session session)
		{
			// The fields are not trimmed, except the path. For "START A|5|1|f.ts|q", p[0] is " A".
			// Fewer than five fields throws, and Session then replies "ERROR".
			string start = nextText.Substring( Command.Length);

			string[] p = start.Split( '|');

			_tunerName = p[0];
			_channelNo = p[1];
			_tunerId = p[2];
			_filePath = p[3].Trim();
			_reqQuality = p[4];

			session.StateReset();

			Server.GetInstance().RecordStartTick = DateTime.Now.Ticks;

			if( Server.Plugin != null)
				Server.Plugin.Start( _tunerName, _channelNo,
									 _tunerId, 
									 _filePath,
									 _reqQuality);
			return "OK";
		}
	}
}
