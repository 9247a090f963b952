// Stand-in for the Unity engine's plain types and services: not Unity itself, only what SkaffaCity's scripts
// and the example call.
using System;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // Held as Euler angles: the scripts only build rotations from angles and read them back
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => new Quaternion();

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour { }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup => PlayerLoop.Now;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static bool runInBackground;
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        /// <summary>
        /// Fixed here; Unity returns the version set in the project's Player Settings.
        /// </summary>
        public static string version => "1.0.0";

        public static void Quit(int exitCode = 0)
        {
            Environment.ExitCode = exitCode;
            PlayerLoop.quitRequested = true;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
        /// <summary>
        /// Returns the machine name here; Unity returns a generated identifier for the device.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public static class QualitySettings
    {
        public static int vSyncCount;

        /// <summary>
        /// Does nothing here; Unity switches to the quality level at that index.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Never returns max here, since NextDouble is below 1; Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static int Range(int min, int max) => random.Next(min, max);
    }

    // No assets exist outside Unity: nothing is ever found
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        OpenGLCore
    }
}
