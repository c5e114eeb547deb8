// Stand-in for the analytics service (not rebuilt here): it prints each event.
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class AnalyticsPlugin
{
	public void SendEvent(string name, Dictionary<string, string> values) =>
		Console.WriteLine("[analytics] " + name + " " + string.Join(" ", values.Select(kv => kv.Key + "=" + kv.Value)));
}
