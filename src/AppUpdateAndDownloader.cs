/*
 * Keeps app content in Application.persistentDataPath current. On first run it unpacks bundled
 * zips from streaming assets; later it compares a server manifest of path|md5 lines with local
 * files and fetches the changed ones, or fetches whole zip packages. Network flows first run
 * CheckURL, which probes the configured mirrors and stores the one that answers in _currUrls; URLs
 * are then built through the shared WebURL builder, GetResRootPath and EncodeURL. Results reach
 * callers only through the OnProgress, OnComplete, OnFail and OnNoUpdate delegates, so callers set
 * these before starting a flow. UpdateGame and DownloadSonApp call CancelDownload first, which
 * stops whatever coroutine this component was running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LuaFramework;
using UnityEngine;
using UnityEngine.Networking;

public sealed class AppUpdateAndDownloader : MonoBehaviour
{

	/// <summary>
	/// One mirror entry. url is the base prefix. slash replaces every '/' in the relative path when
	/// it is not '/'. suffix, when non-empty, is appended as a query string. Serializable so
	/// JsonUtility can fill it from the remote config.
	/// </summary>
	[Serializable]
	private class ConfigUrls
	{
		public string url;
		public string slash;
		public string suffix;

		public ConfigUrls()
		{
		}

		public ConfigUrls(string url, string slash, string suffix)
		{
			this.url = url;
			this.slash = slash;
			this.suffix = suffix;
		}
	}

	/// <summary>
	/// Mirror lists as parsed from JSON in CheckURL. test_urls is used when AppConst.DebugMode is
	/// true, and urls otherwise.
	/// </summary>
	[Serializable]
	private class RemoteConfig
	{
		public ConfigUrls[] urls;
		public ConfigUrls[] test_urls;
	}

	private bool _allowMultiThreadDownload = false;
	public bool allowMultiThreadDownload
	{
		set { _allowMultiThreadDownload = value; }
	}

	#region 单例
	private static AppUpdateAndDownloader m_instance;
	/// <summary>
	/// Lazily creates a host GameObject on first access. AddComponent runs Awake, which already
	/// assigns m_instance, renames the object and marks it DontDestroyOnLoad, so the assignment
	/// here stores that same instance.
	/// </summary>
	public static AppUpdateAndDownloader Instance
	{
		get
		{
			if (m_instance == null)
			{
				GameObject obj = new GameObject();
				m_instance = obj.AddComponent<AppUpdateAndDownloader>();
			}
			return m_instance;
		}
	}

	/// <summary>
	/// Lets callers test for the singleton without creating it, as reading Instance would.
	/// </summary>
	public static bool IsInited()
	{
		return m_instance != null;
	}
	#endregion

	#region 对外调用

	/// <summary>
	/// OnComplete and OnFail receive the app name. The exception is OnComplete("AllSubApp") after
	/// local sub-app extraction.
	/// </summary>
	public Action<float> OnProgress;
	public Action<string> OnComplete;

	/// <summary>
	/// Several failure paths call OnFail and then OnComplete for the same app, so handlers should
	/// cope with both firing.
	/// </summary>
	public Action<string> OnFail;
	/// <summary>
	/// Raised when the server manifest matched every local file and nothing was queued.
	/// </summary>
	public Action OnNoUpdate;

	/// <summary>
	/// Holds the mirror lists: the defaults from Awake, or the lists replaced in CheckURL from
	/// remote JSON.
	/// </summary>
	private RemoteConfig _currRemote;
	/// <summary>
	/// The mirror chosen by the last successful CheckURL probe; every later URL is built from it.
	/// </summary>
	private ConfigUrls _currUrls;

	/// <summary>
	/// Stops every coroutine on this component, disposes the streaming request and aborts the Unity
	/// request. Exceptions from requests that were already disposed are swallowed. The shared
	/// DownloadSingleFiles object is cleaned up only if IsInited reports it exists, so calling this
	/// while idle does not create one.
	/// </summary>
	public void CancelDownload()
	{
		StopAllCoroutines();
		try
		{
			if (_customReq != null)
			{
				_customReq.Dispose();
				_customReq = null;
			}
		}
		catch
		{

		}

		try
		{
			if (_request != null)
			{
				_request.Abort();
				_request.Dispose();
			}
		}
		catch
		{

		}

		if (CustomDownloader.DownloadSingleFiles.IsInited())
		{
			CustomDownloader.DownloadSingleFiles.Instance.DisposeAll();
			Destroy(CustomDownloader.DownloadSingleFiles.Instance.gameObject);
		}
	}

	/// <summary>
	/// 删除本地的一个应用
	/// </summary>
	/// <param name="app"></param>
	public void DeleteApp(string app)
	{
		// The name is lower-cased before paths are built. For example, 'MainApp' removes
		// mainapp.txt, the mainapp and mainappraw folders, and mainapplua.zip, mainapp.zip and
		// mainappraw.zip.
		app = app.ToLower();
		if (File.Exists(Application.persistentDataPath + "/" + app + ".txt"))
			File.Delete(Application.persistentDataPath + "/" + app + ".txt");
		if (Directory.Exists(Application.persistentDataPath + "/" + app))
			Directory.Delete(Application.persistentDataPath + "/" + app, true);
		if (Directory.Exists(Application.persistentDataPath + "/" + app + "raw"))
			Directory.Delete(Application.persistentDataPath + "/" + app + "raw", true);
		if (File.Exists(Application.persistentDataPath + "/" + app + "lua.zip"))
			File.Delete(Application.persistentDataPath + "/" + app + "lua.zip");
		if (File.Exists(Application.persistentDataPath + "/" + app + ".zip"))
			File.Delete(Application.persistentDataPath + "/" + app + ".zip");
		if (File.Exists(Application.persistentDataPath + "/" + app + "raw.zip"))
			File.Delete(Application.persistentDataPath + "/" + app + "raw.zip");
	}

	void Awake()
	{
		// A second instance destroys its own GameObject, so the first one stays the singleton.
		if (m_instance != null)
		{
			GameObject.Destroy(gameObject);
			return;
		}

		m_instance = this;
		name = "[AppUpdateAndDownloader]";
		GameObject.DontDestroyOnLoad(gameObject);

		// Starts at 1; UpdateGame and DownloadSonApp overwrite it.
		_currentVersion = 1;
		_currRemote = new RemoteConfig();
		var defaultUrls = new ConfigUrls[2];
		// The CN branch fills only slot 0 and leaves slot 1 null, which CheckURL skips. Both lists
		// share this one array until a remote config replaces them.
		if (PluginManager.Instance.internalSDk.isInCN())
		{
			defaultUrls[0] = new ConfigUrls("https://cdn-cn.updates.example/", "/", string.Empty);
		}
		else
		{
			defaultUrls[0] = new ConfigUrls("https://files.updates.example/file/app/", "/", string.Empty);
			defaultUrls[1] = new ConfigUrls("https://cdn.updates.example/", "/", string.Empty);
		}

		_currRemote.test_urls = defaultUrls;
		_currRemote.urls = defaultUrls;

		// Until CheckURL succeeds, URLs are built from the first default mirror.
		_currUrls = _currRemote.test_urls[0];
	}

	void Start()
	{
	}


	#endregion

	#region 核心代码

	#region 初始化游戏 包括解压资源到沙盒, 更新MainApp,检查分包等

	/// <summary>
	/// 初始化游戏 先判断本地沙盒中是否存在mainapp.txt 以及记录的资源版本号是否一样
	/// 一样则直接完成，否则从streamingAssets中解压资源到沙盒
	/// </summary>
	public void InitGame()
	{
		StartCoroutine(OnExtractResource());
	}

	/// <summary>
	/// Normalizes both paths with Path.GetFullPath and checks for an ordinal prefix match, so a
	/// manifest entry like '../x' that resolves outside the base is rejected. The trailing
	/// separator stops '/data/app' from accepting '/data/appother/f'. Any exception from a
	/// malformed path counts as outside.
	/// </summary>
	private static bool IsInsideFolder(string baseFolder, string file)
	{
		try
		{
			string root = Path.GetFullPath(baseFolder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
				!root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(file);
			return full.StartsWith(root, StringComparison.Ordinal);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Collapses '//' to '/' first. Then, for mirrors whose slash is not '/', it replaces every
	/// '/'. For example, 'android/production/3/a.txt' with slash '%2F' becomes
	/// 'android%2Fproduction%2F3%2Fa.txt'. Only the relative part is passed in, so the scheme
	/// slashes in the base url stay untouched.
	/// </summary>
	private string EncodeURL(string url)
	{
		url = url.Replace("//", "/");
		if (!_currUrls.slash.Equals("/"))
		{
			return url.Replace("/", _currUrls.slash);
		}
		return url;
	}

	/// <summary>
	/// Builds platform/channel/version/. For example, Android in debug mode with version 3 gives
	/// 'android/test/3/'. Every non-Android platform maps to 'ios/'. It clears the shared WebURL
	/// builder, so each caller keeps the result in a local before reusing WebURL.
	/// </summary>
	private string GetResRootPath(int version)
	{
		WebURL.Length = 0;
		string platformFolder = Application.platform == RuntimePlatform.Android ? "android/" : "ios/";
		WebURL.Append(platformFolder);
		WebURL.Append(AppConst.DebugMode ? "test/" : "production/");
		WebURL.Append(version);
		WebURL.Append("/");
		return WebURL.ToString();
	}

	IEnumerator OnExtractResource()
	{
		// Skips extraction when mainapp.txt exists and the stored MiniVersion equals
		// AppConst.resVersion.
		if (File.Exists(Application.persistentDataPath + "/" + MAINAPP + ".txt") &&
			AppConst.resVersion == PlayerPrefs.GetInt("MiniVersion", 0))
		{
			if (OnComplete != null)
			{
				OnComplete(MAINAPP);
			}

			yield break;
		}

		//读取streamingAssets中的mainapp.txt
		WWW www = new WWW(ResManager.streamingAssetPath + MAINAPP + ".txt");
		// The bundled mainapp.txt is read first. If it is missing, init fails before any zip is
		// touched.
		yield return www;

		if (www.error != null)
		{
			if (OnFail != null)
			{
				OnFail(MAINAPP);
			}
			yield break;
		}

		// Each zip is copied out of streaming assets, unzipped into persistentDataPath and
		// deleted. Any unzip failure ends the loop with OnFail, leaving MiniVersion and
		// mainapp.txt unwritten so the next InitGame starts over.
		string[] strFiles = { "lua.zip", "mainapp.zip", "mainappraw.zip" };
		foreach (string file in strFiles)
		{
			if (File.Exists(Application.persistentDataPath + "/" + file))
				File.Delete(Application.persistentDataPath + "/" + file);

			// On Android, streaming assets are read through WWW using
			// ResManager.streamingAssetPath; on other platforms a plain file copy is used.
			if (Application.platform == RuntimePlatform.Android)
			{
				yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + file, Application.persistentDataPath + "/" + file));
			}
			else
			{
				yield return
						StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + file,
						   Application.persistentDataPath + "/" + file));
			}
			yield return new WaitForEndOfFrame();
			if (!ZipUtility.UnzipFile(Application.persistentDataPath + "/" + file,
								  Application.persistentDataPath,
								  null))
			{
				if (OnFail != null)
				{
					OnFail(MAINAPP);
				}
				yield break;
			}
			yield return new WaitForEndOfFrame();
			File.Delete(Application.persistentDataPath + "/" + file);
			yield return new WaitForEndOfFrame();
		}

		// MiniVersion and mainapp.txt are written only after all three zips extracted, so together
		// they form the completion marker checked at the top.
		PlayerPrefs.SetInt("MiniVersion", AppConst.resVersion);
		PlayerPrefs.Save();

		File.WriteAllText(Application.persistentDataPath + "/" + MAINAPP + ".txt", www.text);
		www.Dispose();

		yield return new WaitForSeconds(0.1f);
		if (OnComplete != null)
		{
			OnComplete(MAINAPP);
		}

	}

	/// <summary>
	/// Creates the destination folder, then copies. On Android the bytes come from WWW and are
	/// written once it is done. On other platforms a missing source simply produces no file.
	/// </summary>
	private IEnumerator CopyFile(string srcFile, string desFile)
	{
		Debug.Log("CopyFile: " + srcFile);
		string dir = Path.GetDirectoryName(desFile);
		if (!Directory.Exists(dir))
			Directory.CreateDirectory(dir);
		if (Application.platform == RuntimePlatform.Android)
		{
			WWW www = new WWW(srcFile);
			yield return www;
			if (www.isDone)
			{
				File.WriteAllBytes(desFile, www.bytes);
			}
			yield return 0;
		}
		else
		{
			if (File.Exists(srcFile))
				File.Copy(srcFile, desFile, true);
		}
		yield return new WaitForEndOfFrame();
	}

	#endregion

	#region 初始化游戏 包括解压资源到沙盒, 更新MainApp,检查分包等 // 然后复制minigame
	public void InitLocalSubApp()
	{
		StartCoroutine(OnExtractSubAppResource());
	}

	IEnumerator OnExtractSubAppResource()
	{
		string localApp = string.Empty;
		string platform = string.Empty;
		// Reads the platform's comma-separated list of bundled sub-apps and extracts each one
		// whose manifest is not yet in persistentDataPath. A sub-app whose bundled .txt fails to
		// load is skipped rather than failing the run.
		if (Application.platform == RuntimePlatform.Android)
		{
			platform = "android";
			localApp = AppConst.getAndroidLocalPro();
		}
		else
		{
			platform = "ios";
			localApp = AppConst.getIosLocalPro();
		}

		string[] localApps = localApp.Split(',');
		yield return new WaitForEndOfFrame();
		for (int j = 0; j < localApps.Length; j++)
		{
			var localAppTemp = localApps[j];
			if (File.Exists(Application.persistentDataPath + "/" + localAppTemp + ".txt"))
			{
				continue;
			}

			WWW www = new WWW(ResManager.streamingAssetPath + platform + "/" + localAppTemp + ".txt");
			yield return www;

			if (www.error != null)
			{
				continue;
			}

			string[] strFiles = { localAppTemp + "lua.zip", localAppTemp + ".zip", localAppTemp + "raw.zip" };
			// Unlike the main app, all three zips are attempted even after one fails. extracted
			// ANDs the results, so the manifest (the marker checked at the loop start) is written
			// only if every zip unpacked.
			bool extracted = true;
			for (int i = 0; i < strFiles.Length; i++)
			{
				var file = strFiles[i];
				if (File.Exists(Application.persistentDataPath + "/" + file))
					File.Delete(Application.persistentDataPath + "/" + file);

				if (Application.platform == RuntimePlatform.Android)
				{
					yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + platform + "/" + file, Application.persistentDataPath + "/" + file));
				}
				else
				{
					yield return
							StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + platform + "/" + file,
							   Application.persistentDataPath + "/" + file));
				}
				yield return new WaitForEndOfFrame();
				extracted &= ZipUtility.UnzipFile(Application.persistentDataPath + "/" + file,
									  Application.persistentDataPath,
									  null);
				yield return new WaitForEndOfFrame();
				File.Delete(Application.persistentDataPath + "/" + file);
				yield return new WaitForEndOfFrame();

				if (OnProgress != null)
				{
					// Overall progress is finished apps plus this app's share of zips. For
					// example, j=1 of 2 apps with i=0 of 3 zips done gives 1/2 + 1/3/2 ≈ 0.667.
					OnProgress((float)j / localApps.Length + (i + 1f) / strFiles.Length / localApps.Length);
				}

			}
			////最后解压成功了才创建miniappTxt
			if (extracted)
				File.WriteAllText(Application.persistentDataPath + "/" + localAppTemp + ".txt", www.text);
			www.Dispose();
		}

		yield return new WaitForSeconds(0.1f);
		if (OnComplete != null)
		{
			// Completion is reported under the fixed name 'AllSubApp', whatever was extracted or
			// skipped.
			OnComplete("AllSubApp");
		}
	}

	#endregion

	#region 更新子应用 比较本地的MAIN.TXT对比服务器上的不同的就下载

	/// <summary>
	/// 更新子应用 比较本地的MAIN.TXT对比服务器上的不同的就下载
	/// 少文件直接下载；多文件整包更新下载
	/// </summary>
	public void UpdateGame(string app, int version)
	{
		// A version below 1 falls back to AppConst.wrapVersion. The running download is cancelled
		// before setting the fields that CheckURL and URL building read.
		if (version < 1)
		{
			version = AppConst.wrapVersion;
		}
		CancelDownload();
		_currentVersion = version;
		_currentSonApp = app;
		StartCoroutine(OnUpdateResource(app));
	}

	/// <summary>
	/// 判断某个应用是否已经安装
	/// </summary>
	/// <param name="app"></param>
	/// <returns></returns>
	public bool IsAppIsInstalled(string app)
	{
		// Needs both the manifest and the content folder; either one alone counts as not
		// installed.
		return File.Exists(Application.persistentDataPath + "/" + app + ".txt") &&
				Directory.Exists(Application.persistentDataPath + "/" + app);
	}

	#region Private


	IEnumerator OnUpdateResource(string app)
	{
		// With UpdateMode off, completion is reported without any network access.
		if (!AppConst.UpdateMode)
		{
			yield return new WaitForEndOfFrame();
			if (OnComplete != null)
			{
				OnComplete(app);
			}
			yield break;
		}
		// Failure is not returned here. When no mirror answers, CheckURL calls CancelDownload,
		// which stops all coroutines on this component, and then calls OnFail.
		yield return CheckURL();

		Dictionary<string, string> oldFileKV = new Dictionary<string, string>();

		var localConfig = Application.persistentDataPath + "/" + app + ".txt";

		if (File.Exists(localConfig))
		{
			var oldFiles = File.ReadAllLines(localConfig);
			for (int i = 0; i < oldFiles.Length; i++)
			{
				// Lines under 3 characters, such as a trailing empty line, are skipped. Every
				// other line is read as path|md5.
				if (oldFiles[i].Length < 3)
					continue;
				string[] kv = oldFiles[i].Split('|');
				string key = kv[0];
				string md5 = kv[1];
				oldFileKV[key] = md5;
			}
		}

		var rootPath = GetResRootPath(_currentVersion);
		WebURL.Length = 0;
		WebURL.Append(rootPath);
		WebURL.Append(app);
		WebURL.Append(".txt?");
		if (!string.IsNullOrEmpty(_currUrls.suffix))
		{
			WebURL.Append(_currUrls.suffix);
			WebURL.Append("&");
		}
		WebURL.Append("ran=");
		// The ran value is built from the current time, so the manifest URL differs from one
		// request to the next.
		WebURL.Append(DateTime.Now.ToString("yyyymmddhhmmss"));
		var listUrl = _currUrls.url + EncodeURL(WebURL.ToString());

		Debug.Log("Download..." + listUrl);

		_request = UnityWebRequest.Get(listUrl);
		_request.disposeDownloadHandlerOnDispose = true;
		yield return _request.Send();
		// A failed manifest fetch calls OnFail and then OnComplete.
		if (_request.isError || _request.responseCode != 200)
		{
			_request.Dispose();
			Debug.LogError("AppUpdateAndDownload>> 更新失败:" + listUrl);
			if (OnFail != null)
			{
				OnFail(app);
			}
			if (OnComplete != null)
			{
				OnComplete(app);
			}
			yield break;
		}

		string[] files = _request.downloadHandler.text.Split('\n');
		_request.Dispose();

		var updateFiles = new List<CustomDownloader.DownloadSingleFiles.Asset>();
		var dataPath = Application.persistentDataPath + "/";
		if (files != null && files.Length > 0)
		{
			int count = files.Length;
			for (int i = 0; i < count; i++)
			{
				if (files[i].Length < 3)
					continue;
				string[] kv = files[i].Split('|');
				string path = kv[0];
				string md5 = kv[1].Trim();

				// Manifest paths are rooted in persistentDataPath and dropped if they resolve
				// outside it.
				string localFile = (dataPath + path).Trim();
				if (!IsInsideFolder(dataPath, localFile))
				{
					Debug.LogError("AppUpdateAndDownload>> 路径无效:" + path);
					continue;
				}
				// A file is queued when it is missing, absent from the old manifest, or its md5
				// differs. A leftover 'name_' from an earlier run is hashed in place of the real
				// file, so a finished but unrenamed copy with the right md5 is not fetched again.
				bool canUpdate = !File.Exists(localFile);
				if (!canUpdate)
				{
					if (oldFileKV.ContainsKey(path))
					{
						if (File.Exists(localFile + "_"))
						{
							string md5_t = Util.md5file(localFile + "_");
							canUpdate = !md5.Equals(md5_t);
						}
						else
						{
							string md5_t = Util.md5file(localFile);
							canUpdate = !md5.Equals(md5_t);
						}
					}
					else
					{
						//这个资源新建的 需要更新 原来是没有这个MD5.txt
						canUpdate = true;
					}
				}

				//检查是否需要更新 txt的MD5和原来的不同那么需要下载
				if (canUpdate)
				{
					//拼接下载路径 并使用_结尾 用于区分该文件是否已更新
					WebURL.Length = 0;
					WebURL.Append(rootPath);
					WebURL.Append(path);
					WebURL.Append("?");
					if (!string.IsNullOrEmpty(_currUrls.suffix))
					{
						WebURL.Append(_currUrls.suffix);
						WebURL.Append("&");
					}
					WebURL.Append("ran=");
					// The md5 is the ran value, so a changed file gets a new URL while an
					// unchanged one keeps the same URL.
					WebURL.Append(md5);
					var url = _currUrls.url + EncodeURL(WebURL.ToString());

					//加入到下载队列
					var asset = new CustomDownloader.DownloadSingleFiles.Asset(url, localFile + "_");
					updateFiles.Add(asset);
				}
			}

			if (app != MAINAPP)
			{
				// For sub-apps, more than 30 changed files switches to the full zip download.
				// DownloadSonApp cancels all coroutines, so this one ends here.
				if (updateFiles.Count > 30)
				{
					//大于三十个文件就整包下载
					DownloadSonApp(app, _currentVersion);
					yield break;
				}
			}

		}

		if (updateFiles.Count > 0)
		{
			var dic = new Dictionary<string, string>();
			dic["food_id"] = app;
			dic["download_from"] = _currUrls.url;
			PluginManager.Instance.analyticsPlugin.SendEvent("update_start", dic);

			updateFiles.Reverse();

			CustomDownloader.DownloadSingleFiles.Instance.LoadGroup(updateFiles.ToArray(),
			(CustomDownloader.DownloadSingleFiles.Asset[] assets) =>
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("update_completed", dic);

				//替换文件
				for (int i = 0; i < updateFiles.Count; i++)
				{
					// Drops the trailing '_' to get the real path, e.g. '.../a.lua_' becomes
					// '.../a.lua'. An existing target is deleted first because File.Move throws
					// when the destination exists.
					var targetFile = updateFiles[i].LocalFile.Substring(0, updateFiles[i].LocalFile.Length - 1);
					if (File.Exists(updateFiles[i].LocalFile))
					{
						if (File.Exists(targetFile))
						{
							File.Delete(targetFile);
						}
						File.Move(updateFiles[i].LocalFile, targetFile);
					}
				}

				// The server manifest replaces the local one only after the files are moved, so it
				// then matches what is on disk.
				updateFiles.Clear();
				updateFiles = null;

				//保存更新好的TXT文件
				File.WriteAllLines(localConfig, files);

				oldFileKV.Clear();
				oldFileKV = null;

				if (OnComplete != null)
				{
					OnComplete(app);
				}
			},
			(CustomDownloader.DownloadSingleFiles.Asset[] assets) =>
			{
				//清理内存
				oldFileKV.Clear();
				oldFileKV = null;

				updateFiles.Clear();
				updateFiles = null;

				// Disposes every group download, then reports OnFail followed by OnComplete.
				CustomDownloader.DownloadSingleFiles.Instance.DisposeAll();
				PluginManager.Instance.analyticsPlugin.SendEvent("update_fail", dic);
				if (OnFail != null)
				{
					OnFail(app);
				}

				if (OnComplete != null)
				{
					OnComplete(app);
				}
			},
			(CustomDownloader.DownloadSingleFiles.Asset[] assets, float pro) =>
			{
				if (OnProgress != null)
				{
					OnProgress(pro);
				}
			});
		}
		else
		{
			if (OnNoUpdate != null)
			{
				OnNoUpdate();
			}
		}
	}



	#endregion
	#endregion
	#endregion

	#region Zip

	/// <summary>
	/// Same version fallback and cancellation as UpdateGame, but fetches the three full zips
	/// instead of single files.
	/// </summary>
	public void DownloadSonApp(string sonAppName, int version)
	{
		if (version < 1)
		{
			version = AppConst.wrapVersion;
		}
		CancelDownload();
		_currentSonApp = sonAppName;
		_currentVersion = version;
		StartCoroutine(DownloadNextAppZip());
	}

	IEnumerator DownloadNextAppZip()
	{
		// Unlike UpdateGame, UpdateMode off counts as a failure here. Nothing happens when
		// _currentSonApp is empty.
		if (!AppConst.UpdateMode)
		{
			yield return new WaitForEndOfFrame();
			if (OnFail != null)
			{
				OnFail(_currentSonApp);
			}
			yield break;
		}

		if (!string.IsNullOrEmpty(_currentSonApp))
		{
			yield return CheckURL();
			string dataPath = Application.persistentDataPath + "/";

			var dic = new Dictionary<string, string>();
			dic["food_id"] = _currentSonApp;
			dic["download_from"] = _currUrls.url;
			PluginManager.Instance.analyticsPlugin.SendEvent("download_start", dic);

			int totalStep = 3;

			string fileUrl = _currentSonApp + "lua.zip";
			string localfile = dataPath + _currentSonApp + "lua.zip";
			yield return DownloadZip(fileUrl, localfile, 1, totalStep);

			// A missing zip means the download failed, because the error path of _DownLoad deletes
			// the partial file.
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}
			yield return UnZip(localfile, dataPath);
			// UnZip deletes the zip when extraction fails, so its existence afterwards doubles as
			// the success check.
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}

			yield return new WaitForEndOfFrame();

			fileUrl = _currentSonApp + ".zip";
			localfile = dataPath + _currentSonApp + ".zip";
			yield return DownloadZip(fileUrl, localfile, 2, totalStep);
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}
			yield return UnZip(localfile, dataPath);
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}

			yield return new WaitForEndOfFrame();
			fileUrl = _currentSonApp + "raw.zip";
			localfile = dataPath + _currentSonApp + "raw.zip";
			yield return DownloadZip(fileUrl, localfile, 3, totalStep);
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}
			yield return UnZip(localfile, dataPath);
			if (!File.Exists(localfile))
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}

			var rootUrl = GetResRootPath(_currentVersion);
			WebURL.Length = 0;
			WebURL.Append(rootUrl);
			WebURL.Append(_currentSonApp);
			WebURL.Append(".txt?");
			if (!string.IsNullOrEmpty(_currUrls.suffix))
			{
				WebURL.Append(_currUrls.suffix);
				WebURL.Append("&");
			}
			WebURL.Append("ran=");
			WebURL.Append(DateTime.Now.ToString("yyyymmddhhmmss"));
			var listUrl = _currUrls.url + EncodeURL(WebURL.ToString());

			Debug.Log("Download..." + listUrl);

			_request = UnityWebRequest.Get(listUrl);
			_request.disposeDownloadHandlerOnDispose = true;
			yield return _request.Send();
			if (_request.isError || _request.responseCode != 200)
			{
				PluginManager.Instance.analyticsPlugin.SendEvent("download_fail", dic);
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}

			//删除ZIP防止出错
			File.WriteAllText(dataPath + _currentSonApp + ".txt", _request.downloadHandler.text);
			// The manifest is written before the zips are removed; together with the app folder it
			// is what IsAppIsInstalled checks.
			var persi = Application.persistentDataPath + "/" + _currentSonApp;
			localfile = persi + "lua.zip";
			if (File.Exists(localfile))
				File.Delete(localfile);
			yield return new WaitForEndOfFrame();
			localfile = persi + ".zip";
			if (File.Exists(localfile))
				File.Delete(localfile);
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			localfile = persi + "raw.zip";
			if (File.Exists(localfile))
				File.Delete(localfile);
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			PluginManager.Instance.analyticsPlugin.SendEvent("download_completed", dic);
			if (OnProgress != null)
				OnProgress(1);
			if (OnComplete != null)
			{
				OnComplete(_currentSonApp);
			}
		}
	}

	//解压zip
	IEnumerator UnZip(string localfile, string dataPath)
	{
		// Runs extraction through Loom.RunAsync and polls the flag once per frame until it clears.
		// A failed extraction deletes the zip, which callers detect through File.Exists.
		bool isUnZip = true;
		Loom.RunAsync(() =>
		{
			if (!ZipUtility.UnzipFile(localfile,
								  dataPath,
								  null))
			{
				if (File.Exists(localfile))
					File.Delete(localfile);
			}
			isUnZip = false;
		});

		do
		{
			yield return new WaitForEndOfFrame();
		} while (isUnZip);
	}

	/// <summary>
	/// Maps per-file progress into a band of the overall bar. With total 3, step 1 covers 0–0.1,
	/// step 2 covers 0.1–0.5 and step 3 covers 0.5–0.9; for example, step 2 at half done reports
	/// 0.1 + 0.4 × 0.5 = 0.3. The final report, 1, comes from DownloadNextAppZip. The band's end is
	/// reported once the download ends, whether or not it succeeded.
	/// </summary>
	IEnumerator DownloadZip(string fileUrl, string localUrl, int step, int total)
	{
		float progressStart = 0;
		float progressSpan = 0;
		if (total == 3)
		{
			if (step == 1)
			{
				progressStart = 0;
				progressSpan = 0.1f;
			}
			else if (step == 2)
			{
				progressStart = 0.1f;
				progressSpan = 0.4f;
			}
			else if (step == 3)
			{
				progressStart = 0.5f;
				progressSpan = 0.4f;
			}
		}
		else
		{
			if (step == 1)
			{
				progressStart = 0;
				progressSpan = 0.4f;
			}
			else if (step == 2 || step == 3)
			{
				progressStart = 0.5f;
				progressSpan = 0.4f;
			}
		}
		yield return _DownLoad(fileUrl, localUrl, delegate (float pro)
		{
			if (OnProgress != null)
			{
				OnProgress(progressStart + progressSpan * pro);
			}
		},
		null, null, true);

		if (OnProgress != null)
		{
			OnProgress(progressStart + progressSpan);
		}
		yield return new WaitForEndOfFrame();
	}
	#endregion

	#region DownloadFileToLocal

	/// <summary>
	/// The Unity request in flight, shared by the manifest, meta and mirror probes so that
	/// CancelDownload can abort it.
	/// </summary>
	UnityWebRequest _request;

	CustomDownloader.BaseCustomWebRequest _customReq;

	/// <summary>
	/// Expected byte count from the zip meta, or 0 when unknown; it is handed to the streaming
	/// request.
	/// </summary>
	int _totalSize = 0;

	/// <summary>
	/// Shared URL builder; each user resets Length to 0 before appending.
	/// </summary>
	private StringBuilder WebURL = new StringBuilder();

	/// <summary>
	/// resource ab version number
	/// </summary>
	private int _currentVersion = 1;
	/// <summary>
	/// subGame 's name
	/// </summary>
	private string _currentSonApp;

	/// <summary>
	/// The main app name. It selects AppConst.wrapVersion in CheckURL and is exempt from the
	/// 30-file zip switch.
	/// </summary>
	private const string MAINAPP = "mainapp";

	/// <summary>
	/// 下载一个文件到本地 单线程 供外部调用
	/// </summary>
	/// <param name="app"></param>
	/// <param name="fileUrl"></param>
	/// <param name="localUrl"></param>
	/// <param name="onProgress"></param>
	/// <param name="onComplete"></param>
	/// <param name="onFail"></param>
	/// <param name="isZip"></param>
	public void DownloadAFile(string app, string fileUrl, string localUrl, Action<float> onProgress = null, Action onComplete = null, Action onFail = null, bool isZip = false)
	{
		// Returns without downloading when fileUrl contains no '/'. No mirror probe runs here; the
		// URL comes from whatever _currUrls holds.
		var strs = fileUrl.Split('/');
		if (strs.Length < 2)
		{
			return;
		}
		_currentSonApp = app;
		StartCoroutine(_DownLoad(fileUrl, localUrl, onProgress, onComplete, onFail, isZip: isZip, autoMoveFile: true));
	}

	//首先先去服务器上找对应的 zip
	private string _zipMeta;
	/// <summary>
	/// Fetches zipUrl + '.txt', whose body is read as md5|size. _zipMeta stays null on a network
	/// error or any non-200 response.
	/// </summary>
	IEnumerator CheckZipFileMeta(string zipUrl)
	{
		_zipMeta = null;
		if (!string.IsNullOrEmpty(_currUrls.suffix))
			_request = UnityWebRequest.Get(zipUrl + ".txt?" + _currUrls.suffix);
		else
			_request = UnityWebRequest.Get(zipUrl + ".txt");

		_request.disposeDownloadHandlerOnDispose = true;
		yield return _request.Send();
		if (!_request.isError && _request.responseCode == 200)
		{
			_zipMeta = _request.downloadHandler.text;
		}
		_request.Dispose();
	}

	/// <summary>
	/// Relative local paths are rooted in persistentDataPath. For zips, the meta file lets an
	/// identical local zip complete at once, and otherwise supplies the expected size.
	/// </summary>
	IEnumerator _DownLoad(string fileUrl, string localUrl,
						  Action<float> loadProgress = null,
						  Action loadComplete = null,
						  Action loadFail = null,
						  bool isZip = false,
						  bool autoMoveFile = false)
	{
		Debug.Log("Download..." + fileUrl + "   " + localUrl);
		//如果是存储到沙盒则自动拼接下沙盒路径
		if (localUrl.IndexOf(Application.persistentDataPath) == -1)
		{
			localUrl = Application.persistentDataPath + "/" + localUrl;
		}
		var rootUrl = GetResRootPath(_currentVersion);
		WebURL.Length = 0;
		WebURL.Append(rootUrl);
		WebURL.Append(fileUrl);
		var url = _currUrls.url + EncodeURL(WebURL.ToString());
		_totalSize = 0;
		if (isZip)
		{
			yield return CheckZipFileMeta(url);
			if (!string.IsNullOrEmpty(_zipMeta))
			{
				var strArr = _zipMeta.Split('|');
				if (strArr.Length == 2)
				{
					//相同
					if (File.Exists(localUrl) && Util.md5file(localUrl) == strArr[0])
					{
						//直接完成
						Debug.Log("Download...和本地相同:" + localUrl);
						if (loadComplete != null)
							loadComplete();
						yield break;
					}
					else
					{
						//更新服务器上的真实字节数
						_totalSize = int.Parse(strArr[1]);
					}
				}
			}
		}
		// The suffix is added only after the meta lookup, which builds its own '.txt?suffix' URL.
		if (!string.IsNullOrEmpty(_currUrls.suffix))
		{
			url = url + "?" + _currUrls.suffix;
		}

		Debug.Log("Download..." + url);

		var folder = Path.GetDirectoryName(localUrl);
		if (!Directory.Exists(localUrl))
		{
			Directory.CreateDirectory(folder);
		}
		//使用 _ 结尾下载，完成之后再改名
		var tempLocalUrl = localUrl;
		// With autoMoveFile, data streams into 'local_'; otherwise it is written straight to the
		// target path.
		if (autoMoveFile)
		{
			tempLocalUrl = localUrl + "_";
		}
		_customReq = new CustomDownloader.SingleStreamingWebRequest(url, tempLocalUrl, _totalSize);
		_customReq.OnProgress = loadProgress;
		yield return _customReq;

		_customReq.Dispose();
		// On error the partial file is deleted before loadFail runs.
		if (_customReq.IsError)
		{
			if (File.Exists(tempLocalUrl))
				File.Delete(tempLocalUrl);
			if (loadFail != null)
				loadFail();
		}
		else
		{
			// The temp file replaces the target only when autoMoveFile is set and isZip is not.
			if (autoMoveFile && !isZip)
			{
				if (File.Exists(tempLocalUrl))
				{
					if (File.Exists(localUrl))
						File.Delete(localUrl);
					File.Move(tempLocalUrl, localUrl);
				}
			}
			if (loadComplete != null)
				loadComplete();
		}
	}

	#endregion

	/// <summary>
	/// Tries each mirror of the active list up to 3 times. Each try requests app.zip.txt under the
	/// resource root with a 5-second timeout and waits 1 second after a miss. The first 200
	/// response becomes _currUrls. With 2 unreachable mirrors this takes up to about 2 × 3 × 6 = 36
	/// seconds. If no mirror answers, it cancels downloads and calls OnFail.
	/// </summary>
	IEnumerator CheckURL()
	{
		int version;
		// The main app is probed at AppConst.wrapVersion, whatever version was requested.
		if (_currentSonApp == MAINAPP)
		{
			version = AppConst.wrapVersion;
		}
		else
		{
			version = _currentVersion;
		}
		var resRootPath = GetResRootPath(version);

		// Outside CN, and unless testLocalUrl is set, JSON from getMainAppUrls replaces the mirror
		// lists. A parse error is logged and the previous lists are kept.
		if (!AppConst.config.testLocalUrl && !PluginManager.Instance.internalSDk.isInCN())
		{
			var mainAppUrls = PluginManager.Instance.internalSDk.getMainAppUrls();
			if (!string.IsNullOrEmpty(mainAppUrls))
			{
				try
				{
					var remote = JsonUtility.FromJson<RemoteConfig>(mainAppUrls);
					if (remote != null)
						_currRemote = remote;
				}
				catch (Exception e)
				{
					Debug.Log("============RemoteConfig Error==============");
					Debug.Log(mainAppUrls);
					Debug.Log(e.ToString());
					Debug.Log("============RemoteConfig Error==============");
				}
			}
		}

		var configs = AppConst.DebugMode ? _currRemote.test_urls : _currRemote.urls;

		for (int i = 0; i < configs.Length; i++)
		{
			var urlConfig = configs[i];
			if (urlConfig == null)
				continue;

			if (string.IsNullOrEmpty(urlConfig.url))
				continue;

			var encodeResRootPath = resRootPath;
			if (!string.IsNullOrEmpty(urlConfig.slash))
			{
				// Unlike EncodeURL, any non-empty slash is applied here; a slash of '/' leaves the
				// path unchanged.
				encodeResRootPath = encodeResRootPath.Replace("//", "/").Replace("/", urlConfig.slash);
			}
			for (int repeat = 0; repeat < 3; repeat++)
			{
				WebURL.Length = 0;
				WebURL.Append(urlConfig.url);
				WebURL.Append(encodeResRootPath);
				WebURL.Append(_currentSonApp);
				WebURL.Append(".zip.txt");
				if (!string.IsNullOrEmpty(urlConfig.suffix))
				{
					WebURL.Append("?");
					WebURL.Append(urlConfig.suffix);
				}
				Debug.Log("CheckURL:" + WebURL.ToString());
				_request = UnityWebRequest.Get(WebURL.ToString());
				_request.timeout = 5;
				yield return _request.Send();
				if (_request.responseCode == 200)
				{
					_request.Dispose();
					_currUrls = urlConfig;
					ToastServer();
					yield break;
				}
				else
				{
					_request.Dispose();
					yield return new WaitForSeconds(1);
				}
			}
		}
		//全部都找不到就取消下载
		CancelDownload();
		if (OnFail != null)
		{
			OnFail(_currentSonApp);
		}
	}

	/// <summary>
	/// Shows the chosen mirror as a toast only in debug mode, and logs it in every mode.
	/// </summary>
	private void ToastServer()
	{
		if (AppConst.DebugMode)
		{
			PluginManager.Instance.internalSDk.makeToast("Download From:" + _currUrls.url);
		}
		Debug.Log("Download From:" + _currUrls.url);
	}

}
