/*
 * Adapts the HttpServer library's log callbacks to log4net by mapping each LogPrio to a log4net
 * level.
 */
using System.Reflection;
using log4net;
using HttpServer;

namespace CleanCash.Classes
{
	/// <summary>
	/// Handles log implementation by using a configuration file
	/// </summary>
	public class HttpLogWriter : ILogWriter 
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod( ).DeclaringType);

		public void Write(object source, LogPrio priority, string message)
		{
			switch(priority)
			{
					// log4net's ILog has no trace method, so Trace goes to Debug, the same as
					// Debug itself.
					case LogPrio.Trace:
						Log.Debug(message);
						break;

					case LogPrio.Debug:
						Log.Debug(message);
						break;


					case LogPrio.Info:
						Log.Info(message);
					break;


                case LogPrio.Warning:
                    Log.Warn(message);
                    break;

				case LogPrio.Error:
					Log.Error(message);
					break;

				case LogPrio.Fatal:
					Log.Fatal(message);
					break;

				// Priority values not listed above are still logged, at Error, with the value
				// included in the text.
				default:
					Log.ErrorFormat("Unknown log priority {0}: {1}", priority, message);
					break;
			}

		}
	}
}
