using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using log4net;
using Frameworks.IOC.ServiceLocator;


namespace Lormedex.HDNE
{
	public class Session
	{
		private static readonly ILog _log = LogManager.GetLogger( typeof(Session));

		private Socket _client;
		private byte[] _buffer;
		private static bool _getFileSizeMsgFlag = false;
		private static Hashtable _commandHandlers = new Hashtable();

		/// <summary>
		/// Initializes Session instance
		/// </summary>
		/// <param name="client">This is a TCP socket connection to Client end point</param>
		/// 
		public Session( Socket client)
		{
			_client = client;
			_buffer = new byte[1024]; // 1k byte buffer
		}

		static Session()
		{
			InitHandlers();

			try
			{
				// check whether to log or not to log GET_FILE_SIZE commands

				_getFileSizeMsgFlag = 
					bool.Parse(
					ServiceLocator.GetInstance().GetOptionPackage("HDNE.Server")["Show.GetFileSize"]);
			}
			catch{} // we don't care if this throws exceptions
		}

		public void StateReset()
		{
			((CmdHandlerGETFILESIZE) _commandHandlers["GET_FILE_SIZE"]).FileSize = 0;
		}

		// Setup the command handlers in this implementation of the command pattern

		private static void InitHandlers()
		{
			_commandHandlers.Add( "NOOP",               new CmdHandlerNOOP()); // nothing to do but response
			_commandHandlers.Add( "VERSION",            new CmdHandlerVERSION()); // nothing to do but response
			_commandHandlers.Add( "START",              new CmdHandlerSTART());
			_commandHandlers.Add( "SWITCH",             new CmdHandlerSWITCH());
			_commandHandlers.Add( "GET_SIZE",           new CmdHandlerGETSIZE());
			_commandHandlers.Add( "GET_FILE_SIZE",      new CmdHandlerGETFILESIZE());
			_commandHandlers.Add( "STOP",               new CmdHandlerSTOP());
		}

		public static Hashtable Handlers
		{
			get{ return _commandHandlers;}
		}

		public void ProcessStream()
		{
			int numBytes;
			string netCommand;
			string retMsg = "ERROR";

			try
			{
				while(( numBytes = _client.Receive( _buffer)) != 0)
				{
					retMsg = "ERROR";

					netCommand = Encoding.ASCII.GetString( _buffer, 0, numBytes);

					netCommand = netCommand.Trim();

					if( netCommand.IndexOf( Environment.NewLine) != -1)
						Container.AddLogMsg( "Received net msg without newline!!!" + netCommand);


					netCommand = netCommand.Replace( Environment.NewLine, "");

					if( netCommand.StartsWith( "NOOP")) {}
					else 
						if( netCommand.StartsWith( "GET_FILE_SIZE")) 
					{
						if( _getFileSizeMsgFlag) // only log if flag is set
							Container.AddLogMsg( "Net Session Msg:" + netCommand);
					}
						else
							Container.AddLogMsg( "Net Session Msg:" + netCommand);

					string curcommand = "No command";

					try
					{
						foreach( string command in Session._commandHandlers.Keys)
						{
							if ( netCommand.StartsWith( command))
							{
								curcommand = command;

								retMsg = ((ICommandHandler) Session._commandHandlers[command]).Process( netCommand, this);

								Server.GetInstance().LastMsgTick = DateTime.Now.Ticks;
								break;
							}
						}
					}
					catch( Exception e)
					{
						retMsg = "ERROR";

						Container.AddLogMsg( "CommandHandler Failed:" + curcommand + 
							" - " + e.Message);
					}

					// send response
					retMsg += Environment.NewLine;
					_client.Send( Encoding.ASCII.GetBytes( retMsg));
				}
			}
			finally
			{
				_client.Close();
			}
		}
	}
}
