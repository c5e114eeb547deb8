/*
 * Streams one HTTP GET into a local file on a thread-pool task that the constructor starts, so the
 * transfer begins as soon as the object exists. The task writes progress, IsError and isDone,
 * which the base class reads through keepWaiting when a coroutine polls it on the main thread.
 * Dispose only cancels the token that every await of the task uses.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CustomDownloader
{
	/// <summary>Streams a URL into a local file.</summary>
	public sealed class SingleStreamingWebRequest : BaseCustomWebRequest
	{
		/// <summary>
		/// A single client serves every request of this type.
		/// </summary>
		static readonly HttpClient client = new HttpClient();
		readonly CancellationTokenSource cancel = new CancellationTokenSource();

		/// <param name="totalSize">The size in bytes where it is known, else 0 to take the response's length.</param>
		public SingleStreamingWebRequest(string url, string localFile, int totalSize)
		{
			Task.Run(async () =>
			{
				try
				{
					// ResponseHeadersRead returns once the headers arrive, so the body is streamed
					// below and not buffered whole.
					using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
					// A non-success status throws into the catch, so it ends as IsError like a
					// network failure.
					response.EnsureSuccessStatusCode();
					// An explicit size wins, then Content-Length; 0 means unknown, and progress
					// then stays put until it is set to 1 at the end.
					long total = totalSize > 0 ? totalSize : response.Content.Headers.ContentLength ?? 0;
					Directory.CreateDirectory(Path.GetDirectoryName(localFile));
					using var input = await response.Content.ReadAsStreamAsync(cancel.Token);
					using var output = File.Create(localFile);
					var buffer = new byte[81920];
					long done = 0;
					int read;
					while ((read = await input.ReadAsync(buffer, cancel.Token)) > 0)
					{
						output.Write(buffer, 0, read);
						done += read;
						// Min caps the value when more bytes arrive than expected: 150 bytes
						// against a stated 100 gives 1, not 1.5.
						if (total > 0) progress = Math.Min(1f, (float)done / total);
					}
					progress = 1;
				}
				catch (Exception)
				{
					// Cancellation from Dispose lands here too, so a stopped transfer reads as an
					// error. A partly written file stays on disk.
					IsError = true;
				}
				// isDone is volatile and written after IsError and progress, so a poller that sees
				// it true also sees those values.
				isDone = true;
			});
		}

		public override void Dispose()
		{
			cancel.Cancel();
		}
	}
}
