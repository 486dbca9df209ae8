// Stand-in for the Unity engine, which is not here: only the members that AnalyticsManager and
// the game's classes call, enough for the project's code to run outside Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private static List<Object> s_liveObjects = new List<Object>();
		private bool m_destroyed = false;

		public string name;

		public Object()
		{
			s_liveObjects.Add(this);
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (Object obj in s_liveObjects)
			{
				if (obj is T found)
				{
					return found;
				}
			}
			return null;
		}

		public static void Destroy(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			if (obj is MonoBehaviour behaviour)
			{
				behaviour.SendMessage("OnDestroy");
			}
			obj.m_destroyed = true;
			s_liveObjects.Remove(obj);
		}

		// As in Unity, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.m_destroyed;
			bool bNull = (object)b == null || b.m_destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}
	}

	public class MonoBehaviour : Object
	{
		// Calls the named method, private ones too, as the engine does for Start and OnDestroy.
		public void SendMessage(string methodName)
		{
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null)
			{
				method.Invoke(this, null);
			}
		}
	}

	public static class Application
	{
		public static string streamingAssetsPath
		{
			get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public static readonly Vector3 zero = new Vector3(0, 0, 0);

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static bool operator ==(Vector3 a, Vector3 b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3 a, Vector3 b)
		{
			return !(a == b);
		}
	}
}
