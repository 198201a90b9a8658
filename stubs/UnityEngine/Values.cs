// A plain stand-in of the Unity engine, for running the scripts of src/ here: its values, time,
// log and saved preferences. Only what src/ and the start call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2 (float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3 (float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3 (0, 0, 0);
        public static Vector3 one => new Vector3 (1, 1, 1);

        public static Vector3 operator * (Vector3 v, float f) => new Vector3 (v.x * f, v.y * f, v.z * f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color (float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color (1, 1, 1);

        public static Color Lerp (Color from, Color to, float t)
        {
            return new Color (Mathf.Lerp (from.r, to.r, t), Mathf.Lerp (from.g, to.g, t), Mathf.Lerp (from.b, to.b, t), Mathf.Lerp (from.a, to.a, t));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect (float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Lerp (float a, float b, float t) => a + (b - a) * Math.Clamp (t, 0f, 1f);

        public static int FloorToInt (float f) => (int)Math.Floor (f);
    }

    public static class Random
    {
        public static float Range (float min, float max) => min + (float)System.Random.Shared.NextDouble () * (max - min);
    }

    public static class Time
    {
        static Stopwatch _clock = Stopwatch.StartNew ();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Tick ()
        {
            float now = (float)_clock.Elapsed.TotalSeconds;
            deltaTime = now - time;
            time = now;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log (object message) => Console.WriteLine (message);

        public static void LogError (object message) => Console.Error.WriteLine (message);

        public static void LogFormat (string format, params object[] args) => Log (string.Format (format, args));
    }

    /// <summary>
    /// Kept in memory and, on Save, in a file in the user's config folder, read at first use.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly string _path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "unity3d", "PlayerPrefs.json");
        static Dictionary<string, string> _prefs;

        static Dictionary<string, string> Prefs => _prefs ??= File.Exists (_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>> (File.ReadAllText (_path))
            : new Dictionary<string, string> ();

        public static bool HasKey (string key) => Prefs.ContainsKey (key);

        public static string GetString (string key) => Prefs.TryGetValue (key, out string value) ? value : string.Empty;

        public static void SetString (string key, string value) => Prefs[key] = value;

        /// <summary>
        /// Nothing reaches the file unless Save is called, which the start does on quit. Unity also
        /// writes preferences by itself when the application quits, and keeps them per company and
        /// product rather than in one shared file.
        /// </summary>
        public static void Save ()
        {
            Directory.CreateDirectory (Path.GetDirectoryName (_path));
            File.WriteAllText (_path, JsonSerializer.Serialize (Prefs));
        }
    }

    /// <summary>
    /// These attributes drop their arguments; in Unity they lay out fields in the Inspector, which
    /// has no part here.
    /// </summary>
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute (string header)
        {
        }
    }

    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute (float height)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute (float min, float max)
        {
        }
    }
}
