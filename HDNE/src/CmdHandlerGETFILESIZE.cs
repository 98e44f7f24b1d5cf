/*
 * Answers a file-size request with the current byte length of the file named after the command
 * word, sent back as decimal text. Session keeps one shared instance of this handler, so the
 * cached FileInfo and the last size carry over between requests and between clients. START and
 * SWITCH clear the size through Session.StateReset.
 */
using System;
using System.IO;
using Frameworks.IOC.ServiceLocator;
using log4net;
using System.Reflection;


namespace Lormedex.HDNE
{
	public class CmdHandlerGETFILESIZE : ICommandHandler
	{
		private static readonly ILog _log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType);

		private int _minRequestInterval = 100;
		private long _lastTick = 0;
		private long _fileSize = 0;
		private string _command = "GET_FILE_SIZE";
		private FileInfo _fileInfo = null;

		public CmdHandlerGETFILESIZE()
		{
			_lastTick = DateTime.Now.Ticks;
			_minRequestInterval = int.Parse( ServiceLocator.GetInstance().GetOptionPackage("HDNE.Server")["MinRequestInterval"]);
		}

		public CmdHandlerGETFILESIZE(string command) : this()
		{
			_command = command;
		}

		public long FileSize
		{
			set { _fileSize = value;}
			get{ return _fileSize;}
		}

		public string Command
		{
			set{ _command = value;}
			get{  return _command;}
		}

		public string Process( string nextText, Session session)
		{
			string msg = "0";

			try
			{
				// The path is the text after the command word, trimmed; "GET_FILE_SIZE C:\rec.ts"
				// gives "C:\rec.ts".
				string filename = nextText.Substring( Command.Length).Trim();

				if( _fileInfo == null)
				{
					_fileSize = 0;
					_fileInfo = new FileInfo( filename);
				}
				else if( filename != _fileInfo.FullName)
				{
					_fileSize = 0;
					_fileInfo = new FileInfo( filename);
				}

				// FileInfo caches Length, so it must be refreshed to see a file that is still
				// growing.
				_fileInfo.Refresh();

				_fileSize = _fileInfo.Length;
			}
			catch( Exception ex)
			{
				if (_log.IsErrorEnabled) _log.Error( "GETFILESIZE Error", ex);
			}
			finally
			{
				// A zero size, or a failed read after the size was reset, is reported as "200" and
				// never as "0".
				if( _fileSize == 0) _fileSize = 200;

				msg = _fileSize.ToString();
			}

			return msg;
		}
   }
}
