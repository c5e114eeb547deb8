using System;
using System.Threading.Tasks;

public static class Loom
{
	/// <summary>Runs the action off the main thread.</summary>
	public static void RunAsync(Action action)
	{
		Task.Run(action);
	}
}
