using System;
using UnityEngine;

namespace CustomDownloader
{
	/// <summary>A transfer that a coroutine can wait on; progress is reported on the main thread.</summary>
	public abstract class BaseCustomWebRequest : CustomYieldInstruction, IDisposable
	{
		public Action<float> OnProgress;

		/// <summary>Set when the transfer failed or was stopped; still readable after Dispose.</summary>
		public bool IsError { get; protected set; }

		protected volatile bool isDone;
		protected float progress;
		float reported = -1;

		public override bool keepWaiting
		{
			get
			{
				if (OnProgress != null && progress != reported)
				{
					reported = progress;
					OnProgress(reported);
				}
				return !isDone;
			}
		}

		/// <summary>Stops the transfer.</summary>
		public abstract void Dispose();
	}
}
