/*
 * A plain log entry of time, severity and message, with no JSON naming attributes.
 */
using System;

namespace ZenviVio.DataModel
{
	public class LogItem
	{
		public DateTime Time { get; set; }
		public string Severity { get; set; }
		public string Message { get; set; }
	}
}
