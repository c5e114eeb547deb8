using System;
using System.IO.Compression;
using UnityEngine;

public static class ZipUtility
{
	/// <summary>Extracts a zip into a folder, over the files already there; false where the zip can't be read.</summary>
	/// <param name="callback">Not used: null at every call.</param>
	public static bool UnzipFile(string zipFile, string folder, object callback)
	{
		try
		{
			ZipFile.ExtractToDirectory(zipFile, folder, true);
			return true;
		}
		catch (Exception e)
		{
			Debug.LogError("UnzipFile " + zipFile + ": " + e.Message);
			return false;
		}
	}
}
