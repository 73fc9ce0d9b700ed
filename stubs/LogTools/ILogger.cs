// Stand-in for the device maker's LogTools library, which no registry serves: only the
// interface and the message types that this project calls. The library's callers hand in
// a logger that implements it.
namespace Com.HP.App.HPTools.LogTools
{
	public enum LogMessageType { Debug, COARSE, VERBOSE };

	public interface ILogger
	{
		void LogInfo(string message, LogMessageType type);

		void LogThreadID(string message, int threadID, LogMessageType type);
	}
}
