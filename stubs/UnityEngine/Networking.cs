// Stand-in for the Unity engine (a host that is not rebuilt here): WWW and UnityWebRequest over
// HttpClient and the file system, with only the members that the project calls.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	/// <summary>Reads a file:// or http URL (or a plain path) into memory.</summary>
	public sealed class WWW : CustomYieldInstruction, IDisposable
	{
		internal static readonly HttpClient client = new HttpClient();
		readonly Task task;

		public WWW(string url)
		{
			task = Task.Run(async () =>
			{
				try
				{
					if (url.StartsWith("http://") || url.StartsWith("https://"))
					{
						using var response = await client.GetAsync(url);
						if (!response.IsSuccessStatusCode)
							error = (int)response.StatusCode + " " + response.ReasonPhrase;
						else
							bytes = await response.Content.ReadAsByteArrayAsync();
					}
					else
					{
						bytes = File.ReadAllBytes(url.StartsWith("file:") ? new Uri(url).LocalPath : url);
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}
			});
		}

		public bool isDone => task.IsCompleted;
		public override bool keepWaiting => !isDone;
		public string error { get; private set; }
		public byte[] bytes { get; private set; }
		public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
		public void Dispose() { }
	}
}

namespace UnityEngine.Networking
{
	public sealed class DownloadHandler
	{
		public string text { get; internal set; }
	}

	public sealed class UnityWebRequest : IDisposable
	{
		readonly string url;
		readonly CancellationTokenSource cancel = new CancellationTokenSource();

		UnityWebRequest(string url) { this.url = url; }

		public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

		/// <summary>Seconds; 0 waits as long as the transfer takes.</summary>
		public int timeout { get; set; }
		public bool disposeDownloadHandlerOnDispose { get; set; }
		public bool isError { get; private set; }
		public long responseCode { get; private set; }
		public DownloadHandler downloadHandler { get; } = new DownloadHandler();

		public AsyncOperation Send()
		{
			if (timeout > 0) cancel.CancelAfter(timeout * 1000);
			return new AsyncOperation { task = Task.Run(async () =>
			{
				try
				{
					using var response = await WWW.client.GetAsync(url, cancel.Token);
					responseCode = (long)response.StatusCode;
					downloadHandler.text = await response.Content.ReadAsStringAsync(cancel.Token);
				}
				catch (Exception)
				{
					isError = true;
				}
			}) };
		}

		public void Abort() => cancel.Cancel();
		public void Dispose() => cancel.Cancel();
	}
}
