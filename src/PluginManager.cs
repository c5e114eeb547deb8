/// <summary>Holds the platform plug-ins that the game talks to.</summary>
public sealed class PluginManager
{
	public static PluginManager Instance { get; } = new PluginManager();

	public readonly InternalSDK internalSDk = new InternalSDK();
	public readonly AnalyticsPlugin analyticsPlugin = new AnalyticsPlugin();
}
