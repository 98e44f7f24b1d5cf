/*
 * Runs the TCP command server as a single shared instance. Start loads and initialises the capture
 * plugin, then listens on the configured port. It serves clients one at a time through Session,
 * whose handlers reach the plugin through the static Plugin property. Two watcher threads poll
 * once a second while accepting is true: one stops the recording when no command has arrived for
 * five minutes, the other retries when a started recording has written almost nothing. Stop clears
 * that flag, which ends the loops, and then closes the sockets and disposes the plugin.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using Frameworks.IOC.ServiceLocator;
using log4net;

namespace Lormedex.HDNE
{
	public class Server
	{
		private static readonly ILog _log;

		protected TcpListener _tcpListener;
		protected static Server _server;
		protected int _port;
		protected bool _accepting = false;
		/// <summary>
		/// Set by Session after each handled command; ConnectionWatch measures silence from it.
		/// </summary>
		protected long _lastMsgTick;
		/// <summary>
		/// Set by START and SWITCH; RecordWatch measures its five-second window from it.
		/// </summary>
		protected long _recordStartTick;

		public long LastMsgTick
		{
			set{ _lastMsgTick = value;}
			get{ return _lastMsgTick;}
		}

		public long RecordStartTick
		{
			set{ _recordStartTick = value;}
			get{ return _recordStartTick;}
		}

		IPlugin _plugin = null;
		Socket _client = null;
		IntPtr _logHwnd = IntPtr.Zero;

		private Server()
		{
			if( _log.IsInfoEnabled) _log.Info( "HDNE Server: created - Version " + Container.Version);

			_port = int.Parse(ServiceLocator.GetInstance().GetOptionPackage("HDNE.Server")["Port"]);
		}

		static Server()
		{
			_log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType);

			// The static constructor builds the instance, so GetInstance normally returns it
			// without creating another one.
			_server = new Server();
		}

		public static IPlugin Plugin
		{
			get{ return _server._plugin;}
		}

		public static Server GetInstance()
		{
			if( _server == null)
				_server = new Server();

			return _server;
		}

		public bool Accepting
		{
			get{ return _accepting;}
		}

		public TcpListener TcpListener
		{
			get{ return _tcpListener;}
		}

		public void Stop()
		{
			Container.AddLogMsg( "HDNE Server: Shutting down");

			// Only a started server is shut down, so a second Stop call does nothing.
			if( _accepting)
			{
				_accepting = false;

				// Shutdown the listener
				try
				{
					if( _client != null)
					{
						// Stopping the listener makes a blocked AcceptSocket throw an Interrupted
						// SocketException, which is why that code is not logged here or in Start.
						_tcpListener.Stop();

						Thread.Sleep(500);

						_client.Shutdown( SocketShutdown.Both);
						_client.Close();
						_client = null;
					}

					_tcpListener.Stop();
				}
				catch( SocketException e)
				{
					if( e.SocketErrorCode != SocketError.Interrupted)
						if (_log.IsErrorEnabled) _log.Error( "HDNE Server: Socket error", e);
				}
				catch( Exception e)
				{
					if( _log.IsErrorEnabled) _log.Error( "HDNE Server: Error shutting down server", e);

					Container.AddLogMsg( "HDNE Server: Error shutting down server");
				}

				// Shutdown plugin
				try
				{
					if( _plugin != null)
					{
						_plugin.Stop();
						_plugin.Dispose();
						_plugin = null;
					}
				}
				catch( Exception enull)
				{
					if( _log.IsErrorEnabled) _log.Error( "HDNE Server: Cannot stop plugin", enull);

					Container.AddLogMsg( "HDNE Server: Error shutting down server");
				}
			}
		}

		public IntPtr LogHwnd
		{
			set{ _logHwnd = value;}
			get{ return _logHwnd;}
		}
	
		public void StartAsync()
		{
			Thread listenerThread = new Thread( new ThreadStart( this.Start));

			listenerThread.Name = "TCP Listener Thread";

			listenerThread.Start();
		}

		/// <summary>
		/// The check runs about once a second. The tick is reset after each stop, so with a silent
		/// client the plugin is stopped about every five minutes, not every second.
		/// </summary>
		public void ConnectionWatch()
		{
			_lastMsgTick = DateTime.Now.Ticks;

			while( _accepting)
			{
				// Ticks are 100 ns units; 3,000,000,000 ticks is 300 seconds, the five-minute
				// limit.
				TimeSpan span = new TimeSpan( DateTime.Now.Ticks - _lastMsgTick);

				if( span.TotalMinutes > 5)
				{
					Container.AddLogMsg( "Haven't received a Sage Message in 5 minutes - stopping recording");

					Plugin.Stop();
					_lastMsgTick = DateTime.Now.Ticks;
				}

				Thread.Sleep( 1000 * 1); // sleep 1 seconds
			}
		}

		/// <summary>
		/// This loop catches recordings that stall on start: five seconds after START or SWITCH, a
		/// plugin still under 10000 bytes gets Retry. The reset then allows another five seconds
		/// before the next retry.
		/// </summary>
		public void RecordWatch()
		{
			_recordStartTick = DateTime.Now.Ticks;

			Container.AddLogMsg( "Starting RecordWatch thread");

			while( _accepting)
			{
				TimeSpan span = new TimeSpan( DateTime.Now.Ticks - _recordStartTick);

				if( Plugin.IsStarted && span.TotalSeconds >= 5 && Plugin.GetFileSize() < 10000)
				{
					Container.AddLogMsg( "Haven't recorded anything in 5 seconds retrying");

					Plugin.Retry();
					_recordStartTick = DateTime.Now.Ticks;
				}

				Thread.Sleep( 1000 * 1); // sleep 1 seconds
			}

		}

		public void Start()
		{
			// Instantiate plugin
			try
			{
				// If the plugin cannot be created or initialised, Start returns before listening,
				// so Accepting stays false and neither watcher thread runs.
				_plugin = (IPlugin) ServiceLocator.GetInstance().Discover("HDNE.BDACapture");

				// The plugin receives the control panel's window handle before Init, so it can
				// post log text back to the panel.
				_plugin.SetLogHwnd( _logHwnd);
				_plugin.Init();
				Container.AddLogMsg( "HDNE Capture Plugin created and initialized");
			}
			catch( Exception e)
			{
				if( _log.IsErrorEnabled) _log.Error( "HDNE Server: Cannot create plugin", e);

				Container.AddLogMsg( "HDNE Capture Plugin unabled to create and initialize");

				return;
			}

			// Initiate TCP Listener 
			_tcpListener = new TcpListener( IPAddress.Any, _port);

			_tcpListener.Start();

			_accepting = true;

			Thread connectionWatch = new Thread( new ThreadStart( ConnectionWatch));

			connectionWatch.Name = "ConnectionWatch Thread";

			connectionWatch.Start();

			Thread recordWatch = new Thread( new ThreadStart( RecordWatch));

			recordWatch.Name = "RecordWatch Thread";

			recordWatch.Start();

			if( _log.IsInfoEnabled) _log.Info( "HDNE Server: Listening on port - " + _port);
			Container.AddLogMsg( "HDNE Server: Listening on port - " + _port);

			do
			{
				try
				{
					_client = _tcpListener.AcceptSocket();

					// After Stop, a connection accepted at the last moment is not served; the loop
					// then ends.
					if( _accepting)
					{
						if( _log.IsInfoEnabled) _log.Info( "HDNE Server: Received client connection from - " + _client.RemoteEndPoint);

						Session session = new Session( _client);
						// This blocks until the client disconnects, so a second client waits until
						// the first one has gone.
						session.ProcessStream();
					}
				}
				catch( SocketException e)
				{
					if( e.SocketErrorCode != SocketError.Interrupted)
						if (_log.IsErrorEnabled) _log.Error( "HDNE Server: Socket error", e);
				}
				catch( Exception e)
				{
					if( _log.IsErrorEnabled) _log.Error( "HDNE Server: Error", e);
				}
			}
			while( _accepting);
		}
	}
}
