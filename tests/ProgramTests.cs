/*
 * Tests share one running program through the class fixture, so server, plugin and log state carry
 * over from test to test. A test that starts a recording stops it, and log counts are taken before
 * an action so that matches from earlier tests do not count. They cover the panel, the log, the
 * TCP commands, the recording files and both watches.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Lormedex.HDNE.Tests
{
	public class ProgramTests : IClassFixture<ProgramFixture>
	{
		private ProgramFixture _program;

		public ProgramTests( ProgramFixture program)
		{
			_program = program;
		}

		private static long Size( string path)
		{
			return new FileInfo( path).Length;
		}

		/// <summary>
		/// The first text line of a recording names the channel being recorded.
		/// </summary>
		private static string Head( string path)
		{
			return File.ReadLines( path).First();
		}

		private static string[] Send( params string[] commands)
		{
			return ProgramFixture.Send( commands);
		}

		[Fact]
		public void ControlPanelOpensWithItsPictureAndStartLine()
		{
			Assert.Equal( "HDNE Control Panel", _program.Panel.Text);
			Assert.Equal( new Size( 104, 96), ((PictureBox) _program.Panel.Controls["pictureBox1"]).Image.Size);
			Assert.Contains( "Application Started - version 0.9.0", _program.Log);
		}

		[Fact]
		public void DriverMessageIsAddedToTheLog()
		{
			Form panel = _program.Panel;
			// The text lives in unmanaged memory and its pointer is passed as the message's
			// LParam. It is freed only after Invoke returns, because Invoke waits for WndProc to
			// finish.
			IntPtr text = Marshal.StringToHGlobalUni( "Driver: tuner locked");
			// WndProc is protected, so it is called by reflection.
			MethodInfo wndProc = typeof( frmControlPanel).GetMethod( "WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

			panel.Invoke( new Action( () => wndProc.Invoke( panel, new object[]{ Message.Create( panel.Handle, 0x800A, IntPtr.Zero, text)})));
			Marshal.FreeHGlobal( text);

			_program.AssertLogs( "Driver: tuner locked");
		}

		[Fact]
		public void StartButtonDiscoversThePluginAndListens()
		{
			Assert.IsType<BDACapture>( Server.Plugin);
			_program.AssertLogs( "HDNE Capture Plugin created and initialized");
			_program.AssertLogs( "HDNE Server: Listening on port - " + ProgramFixture.Port);
		}

		[Fact]
		public void NoopVersionAndUnknownCommandsAnswer()
		{
			// An unknown command answers ERROR but leaves the connection usable, as the NOOP after
			// it shows.
			Assert.Equal( new[]{ "OK", "2.1", "ERROR", "OK"}, Send( "NOOP", "VERSION", "BOGUS", "NOOP"));
			_program.AssertLogs( "Net Session Msg:BOGUS");
		}

		[Fact]
		public void StartSwitchAndStopRecordIntoTheNamedFiles()
		{
			string first = ProgramFixture.TempFile( "first.ts");
			string second = ProgramFixture.TempFile( "second.ts");

			// The path is the fourth of five '|'-separated fields.
			Assert.Equal( new[]{ "OK"}, Send( "START HDNE|7|0|" + first + "|HD"));
			Assert.True( ProgramFixture.WaitFor( () => File.Exists( first) && Size( first) > 1000));
			Assert.Equal( "Physical 34 Major 7 Minor 1", Head( first));

			// Two GET_SIZE replies taken 500 ms apart must differ, so the size reported is that of
			// the file still being written.
			long startSize = long.Parse( Send( "GET_SIZE")[0]);
			Thread.Sleep( 500);
			Assert.True( long.Parse( Send( "GET_SIZE")[0]) > startSize, "GET_SIZE grows with the recording");

			// SWITCH takes the new channel and the file to record it into.
			Assert.Equal( new[]{ "OK"}, Send( "SWITCH 4|" + second));
			Assert.True( ProgramFixture.WaitFor( () => File.Exists( second) && Size( second) > 1000));
			Assert.Equal( "Physical 29 Major 4 Minor 1", Head( second));

			Assert.Equal( new[]{ "OK"}, Send( "STOP"));
			Assert.False( Server.Plugin.IsStarted);
			// Sizes that are unchanged 500 ms after STOP show that nothing still writes to either
			// file.
			long firstSize = Size( first), secondSize = Size( second);
			Thread.Sleep( 500);
			Assert.Equal( firstSize, Size( first));
			Assert.Equal( secondSize, Size( second));
		}

		[Fact]
		public void MalformedStartAnswersErrorAndLogsTheFailure()
		{
			// Too few fields make START fail; the reply is ERROR and the failure is logged.
			Assert.Equal( new[]{ "ERROR"}, Send( "START HDNE|7"));
			_program.AssertLogs( "CommandHandler Failed:START");
		}

		[Fact]
		public void GetFileSizeAnswersTheSizeOr200AndIsNotLogged()
		{
			string path = ProgramFixture.TempFile( "sized.ts");
			File.WriteAllBytes( path, new byte[1234]);

			// A missing file answers 200 rather than ERROR, and text after VERSION is ignored.
			Assert.Equal( new[]{ "1234", "200", "2.1"}, Send( "GET_FILE_SIZE " + path, "GET_FILE_SIZE " + path + ".missing", "VERSION " + path));

			_program.AssertLogs( "Net Session Msg:VERSION " + path);
			// VERSION commands appear in the log, while GET_FILE_SIZE commands do not.
			Assert.DoesNotContain( "GET_FILE_SIZE " + path, _program.Log);
		}

		[Fact]
		public void RecordWatchRetriesARecordingThatDoesNotGrow()
		{
			string path = ProgramFixture.TempFile( "null.ts");
			// Writes to a link to /dev/null vanish, so the file never grows and the record watch
			// must retry.
			Process.Start( "ln", "-s /dev/null " + path).WaitForExit();
			int before = _program.Count( "Haven't recorded anything in 5 seconds retrying");

			Assert.Equal( new[]{ "OK"}, Send( "START HDNE|7|0|" + path + "|HD"));

			_program.AssertLogs( "Haven't recorded anything in 5 seconds retrying", before);
			// A retry keeps the recording started.
			Assert.True( Server.Plugin.IsStarted);
			Send( "STOP");
		}

		[Fact]
		public void ConnectionWatchStopsTheRecordingAfterFiveQuietMinutes()
		{
			string path = ProgramFixture.TempFile( "quiet.ts");
			int before = _program.Count( "Haven't received a Sage Message in 5 minutes - stopping recording");

			Assert.Equal( new[]{ "OK"}, Send( "START HDNE|4|0|" + path + "|HD"));
			// Moving the last message time back six minutes lets the connection watch see more
			// than five quiet minutes without waiting for them.
			Server.GetInstance().LastMsgTick = DateTime.Now.AddMinutes( -6).Ticks;

			Assert.True( ProgramFixture.WaitFor( () => !Server.Plugin.IsStarted, 5), "recording stopped");
			_program.AssertLogs( "Haven't received a Sage Message in 5 minutes - stopping recording", before);
			Send( "NOOP");
		}

		[Fact]
		public void StopButtonShutsDownAndStartServesAgain()
		{
			int listening = _program.Count( "Listening on port");

			_program.Click( "btnStop");

			_program.AssertLogs( "HDNE Server: Shutting down");
			Assert.Null( Server.Plugin);
			// The listener is closed, so connecting throws.
			Assert.ThrowsAny<SocketException>( () => Send( "NOOP"));

			Thread.Sleep( 1500); // as a user would: the watch threads see the stop before Start is pressed again
			_program.Click( "btnStart");

			// The count taken before Stop makes a new "Listening on port" line necessary.
			_program.AssertLogs( "Listening on port", listening);
			Assert.Equal( new[]{ "OK"}, Send( "NOOP"));
		}
	}
}
