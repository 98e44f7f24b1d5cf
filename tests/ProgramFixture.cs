/*
 * Runs the program's non-public static Main on a background STA thread, waits for the first form
 * to get a window handle, then presses Start and waits until the log shows the server listening.
 * Tests then read the log through the panel's own thread, poll for conditions with WaitFor and
 * talk to the server over TCP on Port with Send. Dispose closes the panel on its thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lormedex.HDNE.Tests
{
	/// <summary>
	/// Starts the program as a user does, from the folder holding the tests' ServiceLocator.xml,
	/// and presses Start; the window is closed at the end.
	/// </summary>
	public class ProgramFixture : IDisposable
	{
		public const int Port = 16969;
		public Form Panel;

		public ProgramFixture()
		{
			// Relative paths opened by the program then resolve against the test output folder.
			Directory.SetCurrentDirectory( AppDomain.CurrentDomain.BaseDirectory);

			// Main is non-public and takes a string array, so it is reached by reflection with an
			// empty argument list.
			Thread ui = new Thread( () => typeof( Container).GetMethod( "Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke( null, new object[]{ new string[0]}));
			// Windows Forms controls need a single-threaded apartment.
			ui.SetApartmentState( ApartmentState.STA);
			// A background thread does not keep the test process alive if the window is still
			// open.
			ui.IsBackground = true;
			ui.Start();

			// Invoke needs a window handle, so waiting only for the form to exist is not enough.
			WaitFor( () => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated);
			Panel = Application.OpenForms[0];

			Click( "btnStart");
			// The log is the failure message, so a failed start shows what was logged.
			Assert.True( WaitFor( () => Log.Contains( "Listening on port")), Log);
		}

		public string Log
		{
			// Controls may only be read on the thread that owns them, so Text is fetched through
			// Invoke.
			get{ return (string) Panel.Invoke( new Func<string>( () => Panel.Controls["txtLog"].Text));}
		}

		public int Count( string text)
		{
			// Splitting gives one more piece than matches: "a|b|a" split on "a" gives "", "|b|",
			// "" and so 3 - 1 = 2.
			return Log.Split( new string[]{ text}, StringSplitOptions.None).Length - 1;
		}

		/// <summary>Waits for the log to hold the text more often than it did before.</summary>
		public void AssertLogs( string text, int before = 0)
		{
			// Passing a count taken before an action keeps lines logged by earlier tests from
			// satisfying the wait.
			Assert.True( WaitFor( () => Count( text) > before), "log line: " + text);
		}

		public void Click( string button)
		{
			Panel.Invoke( new Action( () => ((Button) Panel.Controls[button]).PerformClick()));
		}

		/// <summary>
		/// Polls every 100 ms and checks the condition before the timeout, so it runs at least
		/// once; it returns false instead of throwing, leaving the assertion to the caller.
		/// </summary>
		public static bool WaitFor( Func<bool> condition, int seconds = 20)
		{
			Stopwatch watch = Stopwatch.StartNew();

			while( !condition())
			{
				if( watch.Elapsed.TotalSeconds > seconds) return false;
				Thread.Sleep( 100);
			}

			return true;
		}

		/// <summary>Sends each command on one connection and returns the replies.</summary>
		public static string[] Send( params string[] commands)
		{
			// Each call opens a new connection, and each command waits for one reply line before
			// the next is sent.
			using( TcpClient client = new TcpClient( "127.0.0.1", Port))
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader( stream, Encoding.ASCII);
				string[] replies = new string[commands.Length];

				for( int i = 0; i < commands.Length; i++)
				{
					byte[] line = Encoding.ASCII.GetBytes( commands[i] + "\r\n");
					stream.Write( line, 0, line.Length);
					replies[i] = reader.ReadLine();
				}

				return replies;
			}
		}

		public static string TempFile( string name)
		{
			// The GUID keeps names unique between runs, and keeping the given name at the end
			// keeps its extension.
			return Path.Combine( Path.GetTempPath(), "hdne-" + Guid.NewGuid().ToString( "N") + "-" + name);
		}

		public void Dispose()
		{
			Panel.Invoke( new Action( Panel.Close));
		}
	}
}
