// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): plain objects in one
// scene list, copies of object hierarchies, lifecycle calls through reflection as Unity makes them,
// and a clock that the host advances. Only what the plugin, the example and the tests call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool m_destroyed;

		// A destroyed object compares equal to null and converts to false, as in Unity.
		public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
		public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => base.Equals(other);
		public override int GetHashCode() => base.GetHashCode();

		internal Object Clone() => (Object)MemberwiseClone();

		/// <summary>Runs a lifecycle or invoked method by name, as the engine does.</summary>
		internal static void Call(Object target, string method) =>
			target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);

		/// <summary>
		/// Copies the whole hierarchy into the scene, points references into the original at the
		/// copy's own objects, then wakes the copy's components in their order.
		/// </summary>
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
			var map = new Dictionary<Object, Object>();
			GameObject copy = source.Copy(null, map);
			copy.name = source.name + "(Clone)";
			copy.transform.position = position;
			foreach (Component component in map.Values.OfType<Component>())
			{
				for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
				{
					foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object own))
							field.SetValue(component, own);
					}
				}
			}
			foreach (GameObject gameObject in map.Values.OfType<GameObject>().ToList())
				if (gameObject.m_active) gameObject.Wake();
			return (T)map[original];
		}

		/// <summary>Takes the object out of the scene; components get their OnDestroy.</summary>
		public static void Destroy(Object obj)
		{
			if (obj is GameObject gameObject)
			{
				foreach (Transform child in gameObject.transform.m_children.ToList()) Destroy(child.gameObject);
				foreach (Component component in gameObject.m_components) Destroy(component);
				GameObject.s_scene.Remove(gameObject);
			}
			else if (obj is Component component) Call(component, "OnDestroy");
			obj.m_destroyed = true;
		}

		public static T[] FindObjectsOfType<T>() where T : Object =>
			GameObject.s_scene.Where(g => g.m_active).SelectMany(g => g.m_components.OfType<T>()).ToArray();
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> s_scene = new();
		internal readonly List<Component> m_components = new();
		internal bool m_active = true;
		readonly bool m_inScene;
		public readonly Transform transform;

		public GameObject(string name) : this(name, false) { }

		/// <summary>An asset (a prefab of the game or of a bundle) stays out of the scene and is never woken.</summary>
		internal GameObject(string name, bool asset)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			m_inScene = !asset;
			if (m_inScene) s_scene.Add(this);
		}

		public bool activeSelf => m_active;

		public void SetActive(bool value)
		{
			m_active = value;
			if (value) Wake();
		}

		internal void Wake()
		{
			foreach (Component component in m_components.ToList())
			{
				if (!m_inScene || component.m_awoken) continue;
				component.m_awoken = true;
				Call(component, "Awake");
			}
		}

		internal GameObject Copy(Transform parent, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(name) { m_active = m_active };
			copy.transform.SetParent(parent);
			copy.transform.m_localPosition = transform.m_localPosition;
			map[this] = copy;
			map[transform] = copy.transform;
			foreach (Component component in m_components)
			{
				var own = (Component)component.Clone();
				own.m_awoken = false;
				copy.m_components.Add(own);
				map[component] = own;
			}
			foreach (Transform child in transform.m_children) child.gameObject.Copy(copy.transform, map);
			return copy;
		}

		internal Component Attach(Component component)
		{
			component.gameObject = this;
			m_components.Add(component);
			if (m_active) Wake();
			return component;
		}

		public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

		public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			if (!includeInactive && !m_active) return new T[0];
			return m_components.OfType<T>()
				.Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
		internal bool m_awoken;

		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>(false).FirstOrDefault();
		public T GetComponentInParent<T>() =>
			GetComponent<T>() is T own && own != null ? own : transform.parent ? transform.parent.GetComponentInParent<T>() : default;
	}

	public class MonoBehaviour : Component
	{
		public void InvokeRepeating(string methodName, float time, float repeatRate) =>
			Time.s_repeating.Add(new Time.Repeating { m_target = this, m_method = methodName, m_next = Time.time + time, m_rate = repeatRate });
	}

	public sealed class Transform : Component
	{
		internal Vector3 m_localPosition;
		internal readonly List<Transform> m_children = new();
		public Transform parent { get; private set; }

		public Vector3 position
		{
			get => parent ? parent.position + m_localPosition : m_localPosition;
			set => m_localPosition = parent ? value - parent.position : value;
		}

		/// <summary>Keeps the local position, so the child moves with its new parent.</summary>
		internal void SetParent(Transform newParent)
		{
			parent?.m_children.Remove(this);
			parent = newParent;
			newParent?.m_children.Add(this);
		}
	}

	/// <summary>A sphere of this radius around its position: the one shape the stand-in knows.</summary>
	public class Collider : Component
	{
		public float radius = 0.5f;
	}

	public class Renderer : Component
	{
		public Material[] sharedMaterials = new Material[0];
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Shader : Object
	{
		/// <summary>The shaders the game has loaded, by name.</summary>
		internal static readonly Dictionary<string, Shader> s_loaded = new();

		public static Shader Find(string name) => s_loaded.GetValueOrDefault(name);
	}

	/// <summary>
	/// Reads a bundle in plain text: one object a line, children indented by two spaces under their
	/// parent, then after a colon its components; a Renderer names its material's shader after '='.
	/// </summary>
	public sealed class AssetBundle : Object
	{
		readonly Dictionary<string, Object> m_assets = new();

		public static AssetBundle LoadFromStream(Stream stream)
		{
			var bundle = new AssetBundle();
			var parents = new List<GameObject>();
			Assembly engine = typeof(Object).Assembly;
			foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
			{
				if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
				int depth = (line.Length - line.TrimStart().Length) / 2;
				string[] parts = line.Trim().Split(':');
				var gameObject = new GameObject(parts[0].Trim(), true);
				if (depth == 0) bundle.m_assets[gameObject.name] = gameObject;
				else gameObject.transform.SetParent(parents[depth - 1].transform);
				parents.RemoveRange(depth, parents.Count - depth);
				parents.Add(gameObject);
				foreach (string entry in parts.Length > 1 ? parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0])
				{
					string[] type = entry.Split('=');
					var component = (Component)Activator.CreateInstance(engine.GetType(type[0]) ?? engine.GetType("UnityEngine." + type[0]));
					if (component is Renderer renderer)
						renderer.sharedMaterials = new[] { new Material { shader = new Shader { name = type[1] } } };
					gameObject.Attach(component);
				}
			}
			return bundle;
		}

		public T LoadAsset<T>(string name) where T : Object => m_assets.GetValueOrDefault(name) as T;
	}

	public static class Time
	{
		internal sealed class Repeating
		{
			public MonoBehaviour m_target;
			public string m_method;
			public float m_next, m_rate;
		}

		internal static readonly List<Repeating> s_repeating = new();
		/// <summary>Work handed to the main thread from other threads.</summary>
		internal static readonly ConcurrentQueue<Action> s_mainThread = new();

		public static float time { get; private set; }

		/// <summary>The host's main loop: moves the clock on, runs the queued work, then the repeating calls that are due.</summary>
		public static void Advance(float seconds)
		{
			time += seconds;
			while (s_mainThread.TryDequeue(out Action work)) work();
			s_repeating.RemoveAll(r => !r.m_target);
			foreach (Repeating repeating in s_repeating.ToList())
				for (; repeating.m_next <= time && repeating.m_target; repeating.m_next += repeating.m_rate)
					Object.Call(repeating.m_target, repeating.m_method);
		}
	}

	public static class Physics
	{
		public static Collider[] OverlapSphere(Vector3 position, float radius) =>
			Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= c.radius + radius).ToArray();
	}

	public static class Random
	{
		static readonly System.Random s_random = new();

		public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);

		public static Vector2 insideUnitCircle
		{
			get
			{
				double angle = s_random.NextDouble() * 2 * Math.PI, distance = Math.Sqrt(s_random.NextDouble());
				return new Vector2((float)(distance * Math.Cos(angle)), (float)(distance * Math.Sin(angle)));
			}
		}
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
	}

	public struct Quaternion
	{
		public static Quaternion identity => new();
	}

	public static class Mathf
	{
		public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
		public static int FloorToInt(float f) => (int)MathF.Floor(f);
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HeaderAttribute : Attribute
	{
		public HeaderAttribute(string header) { }
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public static class SceneManager
	{
		static Scene s_active;

		public static Scene GetActiveScene() => s_active;

		/// <summary>Makes the named scene the active one; scenes hold no objects of their own here.</summary>
		public static void LoadScene(string sceneName) => s_active = new Scene { name = sceneName };
	}
}
