namespace Lormedex.HDNE
{
	/// <summary>
	/// This defines the contract for command handlers
	/// COMMAND PATTERN:
	/// object interfaces can now request an action be performed
	/// without knowing the internals of other objects or
	/// how to request actions
	/// </summary>
	public interface ICommandHandler
	{
		/// <summary>
		/// The name this handler answers to. Handlers that take arguments skip this many leading
		/// characters of the text before parsing.
		/// </summary>
		string Command { get;}

		/// <summary>
		/// This is supposed to provide a mechanism to process the
		/// command of Command except, I need to return something
		/// back to the client. Also provides a way to get access
		/// to the session - e.g. the capture plugin instance
		/// </summary>
		/// <param name="nextText">Original message received</param>
		/// <param name="session">Session reference</param>
		/// <returns>A string result of the command</returns>
		string Process( string nextText, Session session);
	}
}
