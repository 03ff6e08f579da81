using NLog;

namespace Core
{
	/// <summary>
	/// Логгеры NLog, названные по типу, который пишет в них.
	/// </summary>
	public static class NLoggerWrapper
	{
		public static Logger GetLogger<T>(ref Logger logger)
		{
			logger = GetLogger<T>();
			return logger;
		}

		public static Logger GetLogger<T>()
		{
			return LogManager.GetLogger(typeof(T).FullName);
		}
	}
}
