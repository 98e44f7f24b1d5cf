/*
 * Starts the application, opens the control panel and copies log lines to both the panel and
 * log4net.
 */
using System;
using System.Reflection;
using log4net;
using Frameworks.IOC.ServiceLocator;

namespace Lormedex.HDNE
{
	/// <summary>
	/// Application entry point; hosts the control panel and routes log messages to it.
	/// </summary>
	public class Container
	{
		private static readonly ILog _log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType);
		protected static frmControlPanel _controlPanel = null;

		public static string Version = "0.9.0";

		public Container()
		{}

		[STAThread]
		static void Main(string[] args)
		{
			// The configuration must load first, because Server and the handlers read the
			// HDNE.Server options from it.
			ServiceLocator.GetInstance( Environment.CurrentDirectory + @"\ServiceLocator.xml");

			_controlPanel = new frmControlPanel();

			AddLogMsg( "Application Started - version " + Version);

			System.Windows.Forms.Application.Run( _controlPanel);
		}

		public static void AddLogMsg( string message)
		{
			// Before the panel exists, messages are dropped, including the log4net copy.
			if( _controlPanel != null)
			{
				_controlPanel.AddLogMsg( DateTime.Now.ToString("s") + " " + message);

				if (_log.IsInfoEnabled) _log.Info( message);
			}
		}
	}
}
