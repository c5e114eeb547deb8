// Stand-in for the Unity engine (a host that is not rebuilt here): objects, behaviours and
// coroutines, with only the members that the project calls. MonoBehaviour.RunFrame() is the
// stand-in's own call: the host and the tests drive the engine one frame at a time with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public string name { get; set; }

		public static void Destroy(Object obj)
		{
			if (obj is null || obj.destroyed) return;
			obj.destroyed = true;
			if (obj is GameObject go)
				foreach (var c in go.components) Destroy(c);
			if (obj is MonoBehaviour mb) mb.StopAllCoroutines();
		}

		public static void DontDestroyOnLoad(Object target) { }

		// As in Unity, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => other is Object o && this == o;
		public override int GetHashCode() => base.GetHashCode();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();

		public GameObject(string name = "New Game Object") { this.name = name; }

		// Creates the component and calls its Awake, as Unity does.
		public T AddComponent<T>() where T : Component, new()
		{
			var c = new T { gameObject = this };
			components.Add(c);
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
			return c;
		}
	}

	public class YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public abstract class CustomYieldInstruction
	{
		public abstract bool keepWaiting { get; }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal System.Threading.Tasks.Task task;
		public bool isDone => task.IsCompleted;
	}

	public sealed class Coroutine : YieldInstruction
	{
		static readonly List<Coroutine> live = new List<Coroutine>();
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal readonly MonoBehaviour owner;
		internal bool stopped, done;
		object waitFor;
		DateTime waitUntil;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
			live.Add(this);
			Step();
		}

		bool Ready()
		{
			switch (waitFor)
			{
				case WaitForSeconds _: return DateTime.Now >= waitUntil;
				case Coroutine c: return c.done;
				case CustomYieldInstruction y: return !y.keepWaiting;
				case AsyncOperation op: return op.isDone;
				default: return true;
			}
		}

		// Runs until the next yield; a yielded IEnumerator runs nested.
		void Step()
		{
			try
			{
				while (stack.Count > 0 && !stopped)
				{
					if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
					if (stopped) return;
					waitFor = stack.Peek().Current;
					if (waitFor is IEnumerator nested) { stack.Push(nested); continue; }
					if (waitFor is WaitForSeconds w) waitUntil = DateTime.Now.AddSeconds(w.seconds);
					return;
				}
				done = stack.Count == 0;
			}
			catch (Exception e)
			{
				Debug.LogError(e.ToString());
				stopped = true;
			}
		}

		internal static void RunFrame()
		{
			live.RemoveAll(c => c.stopped || c.done);
			foreach (var c in live.ToArray())
				if (!c.stopped && !c.done && c.Ready()) c.Step();
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (var c in live) if (ReferenceEquals(c.owner, owner)) c.stopped = true;
		}
	}

	public class MonoBehaviour : Component
	{
		public Coroutine StartCoroutine(IEnumerator routine) => new Coroutine(this, routine);
		public void StopAllCoroutines() => Coroutine.StopAll(this);

		/// <summary>Runs one frame of every live behaviour's coroutines.</summary>
		public static void RunFrame() => Coroutine.RunFrame();
	}
}
