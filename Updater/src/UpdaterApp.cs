/*
 * An Application subclass with static fields shared across the process; its constructor does
 * nothing.
 */
using System.Windows;

public sealed partial class UpdaterApp : Application
{
	private static double storedValue;

	private static string installPath = string.Empty;

	private static string launchPath = string.Empty;

	private static readonly object syncRoot = new object();

	public UpdaterApp()
	{
	}
}
