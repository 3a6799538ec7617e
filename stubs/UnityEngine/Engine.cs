// Stand-in for UnityEngine (CoreModule) runtime: Time, Debug, Gizmos, PlayerPrefs, WWW, Object/GameObject/components, Texture2D.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // Seconds since the first use.
        public static float time { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    // No renderer here: the drawing calls draw nothing.
    public class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    // Kept in memory for the life of the process.
    public sealed class PlayerPrefs
    {
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public static bool HasKey(string key) { lock (ints) return ints.ContainsKey(key); }
        public static int GetInt(string key) { lock (ints) return ints.TryGetValue(key, out int v) ? v : 0; }
        public static void SetInt(string key, int value) { lock (ints) ints[key] = value; }
    }

    public class WWW
    {
        // Form encoding: space as '+', other reserved characters as %xx of their UTF-8 bytes.
        public static string EscapeURL(string s) { return System.Web.HttpUtility.UrlEncode(s); }
    }

    public class Object
    {
        private bool destroyed;

        public static void Destroy(Object obj) { if (!ReferenceEquals(obj, null)) obj.destroyed = true; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, null)) return ReferenceEquals(y, null) || y.destroyed;
            if (ReferenceEquals(y, null)) return x.destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
    }

    public class Transform : Component
    {
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    // Pixels are stored row by row from the bottom row up: index y * width + x.
    public class Texture2D : Texture
    {
        private readonly int w, h;
        private readonly Color[] pixels;

        public Texture2D(int width, int height) { w = width; h = height; pixels = new Color[width * height]; }

        public override int width { get { return w; } set { throw new NotSupportedException("the size of a Texture2D is fixed"); } }
        public override int height { get { return h; } set { throw new NotSupportedException("the size of a Texture2D is fixed"); } }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("expected " + pixels.Length + " pixels");
            colors.CopyTo(pixels, 0);
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * w + x] = color; }
    }
}
