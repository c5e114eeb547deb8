/*
 * Downloads an array of URL and local-file pairs in order, one SingleStreamingWebRequest at a
 * time, on a coroutine of a lazily created singleton behaviour. LoadGroup starts Load, which
 * yields each request so that the frame loop polls the request's keepWaiting and forwards its
 * progress. Progress is scaled over the whole group. The current request is kept in _request so
 * that DisposeAll can stop both the coroutine and the running transfer. The first failed file ends
 * the group with onFail, and the files after it are never fetched.
 */
using System;
using System.Collections;
using UnityEngine;

namespace CustomDownloader
{
	/// <summary>Downloads a group of files one after another.</summary>
	public sealed class DownloadSingleFiles : MonoBehaviour
	{
		public sealed class Asset
		{
			public readonly string Url;
			public readonly string LocalFile;

			public Asset(string url, string localFile)
			{
				Url = url;
				LocalFile = localFile;
			}
		}

		private static DownloadSingleFiles m_instance;
		/// <summary>
		/// A destroyed instance compares equal to null, so the getter also builds a fresh
		/// GameObject after the old one was destroyed.
		/// </summary>
		public static DownloadSingleFiles Instance
		{
			get
			{
				if (m_instance == null)
				{
					m_instance = new GameObject("[DownloadSingleFiles]").AddComponent<DownloadSingleFiles>();
					DontDestroyOnLoad(m_instance.gameObject);
				}
				return m_instance;
			}
		}

		/// <summary>
		/// Reports whether an instance exists, without creating one as Instance would.
		/// </summary>
		public static bool IsInited()
		{
			return m_instance != null;
		}

		/// <summary>
		/// Only the latest request is kept here, so DisposeAll stops the transfer that is running
		/// at that moment.
		/// </summary>
		private BaseCustomWebRequest _request;

		public void LoadGroup(Asset[] assets, Action<Asset[]> onComplete, Action<Asset[]> onFail, Action<Asset[], float> onProgress)
		{
			StartCoroutine(Load(assets, onComplete, onFail, onProgress));
		}

		private IEnumerator Load(Asset[] assets, Action<Asset[]> onComplete, Action<Asset[]> onFail, Action<Asset[], float> onProgress)
		{
			for (int i = 0; i < assets.Length; i++)
			{
				// The for variable is shared by every iteration, so the lambda must capture this
				// copy or it would see a later value of i.
				int index = i;
				_request = new SingleStreamingWebRequest(assets[i].Url, assets[i].LocalFile, 0);
				// File index plus that file's fraction, divided by the count: for the second of
				// four files half done, (1 + 0.5) / 4 = 0.375.
				_request.OnProgress = pro => onProgress?.Invoke(assets, (index + pro) / assets.Length);
				yield return _request;
				// Dispose cancels the token and leaves IsError readable, so the error check can
				// come after it.
				_request.Dispose();
				if (_request.IsError)
				{
					onFail?.Invoke(assets);
					yield break;
				}
			}
			onComplete?.Invoke(assets);
		}

		/// <summary>Stops the group's download.</summary>
		public void DisposeAll()
		{
			// Coroutines are stopped first so that Load never resumes, and neither onComplete nor
			// onFail fires after the group is stopped.
			StopAllCoroutines();
			_request?.Dispose();
		}
	}
}
