// Stand-in for the Unity engine's UnityEngine API, so that SQL4Unity builds and runs outside Unity.
// It is not the engine: it holds only the members that SQL4Unity calls, in their plainest working
// form. Application's paths and platform are plain fields that a test or a program may set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android,
        WebGLPlayer
    }

    public static class Application
    {
        public static bool isEditor = false;
        public static string streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
    }

    /// <summary>
    /// A started coroutine. Each frame it waits while the WWW or coroutine it yielded is not done,
    /// and otherwise runs on to its next yield.
    /// </summary>
    public class Coroutine
    {
        readonly IEnumerator routine;
        object waitFor;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal void Step()
        {
            if (waitFor is WWW www && !www.isDone)
                return;
            if (waitFor is Coroutine coroutine && !coroutine.done)
                return;
            if (routine.MoveNext())
                waitFor = routine.Current;
            else
                done = true;
        }
    }

    public class MonoBehaviour
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>
        /// Runs the coroutine to its first yield at once; the rest runs in RunCoroutines.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutine.Step();
            if (!coroutine.done)
                lock (running)
                    running.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Plays the engine's frame loop until no coroutine is left.
        /// </summary>
        public static void RunCoroutines()
        {
            while (true)
            {
                Coroutine[] frame;
                lock (running)
                {
                    running.RemoveAll(c => c.done);
                    if (running.Count == 0)
                        return;
                    frame = running.ToArray();
                }
                foreach (Coroutine coroutine in frame)
                    coroutine.Step();
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Reads a file:// URL or a plain path from disk, or an http(s) URL, in the background.
    /// </summary>
    public class WWW : IDisposable
    {
        readonly Task load;
        byte[] data;
        string failure;

        public WWW(string url)
        {
            load = Task.Run(() => Load(url));
        }

        void Load(string url)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    using (HttpClient client = new HttpClient())
                        data = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                }
                else
                {
                    data = File.ReadAllBytes(url.StartsWith("file://") ? new Uri(url).LocalPath : url);
                }
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        public bool isDone
        {
            get { return load.IsCompleted; }
        }

        public byte[] bytes
        {
            get { load.Wait(); return data; }
        }

        public string error
        {
            get { load.Wait(); return failure; }
        }

        public void Dispose()
        {
        }
    }

    public class Object
    {
        static int lastId;
        readonly int instanceId = Interlocked.Increment(ref lastId);
        public string name;

        public int GetInstanceID()
        {
            return instanceId;
        }
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> scene = new List<GameObject>();
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            lock (scene)
                scene.Add(this);
        }

        public static GameObject Find(string name)
        {
            lock (scene)
                return scene.Find(g => g.name == name);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            lock (scene)
                return scene.Find(g => g.tag == tag);
        }
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public class Texture2D : Object { }
    public class Material : Object { }
    public class Sprite : Object { }
    public class AudioClip : Object { }

    /// <summary>
    /// Loads path.* from the Resources folder beside the running program: a .txt file as a
    /// TextAsset, anything else as an Object named after the file; null when there is none.
    /// </summary>
    public static class Resources
    {
        public static Object Load(string path)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(folder))
                return null;
            string file = Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault();
            if (file == null)
                return null;
            string name = Path.GetFileNameWithoutExtension(file);
            if (Path.GetExtension(file).ToLower() == ".txt")
                return new TextAsset { name = name, text = File.ReadAllText(file) };
            return new Object { name = name };
        }
    }

    static class Text
    {
        internal static string Of(params float[] values)
        {
            return "(" + string.Join(", ", values.Select(v => v.ToString("F1", CultureInfo.InvariantCulture))) + ")";
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() { return Text.Of(x, y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() { return Text.Of(x, y, z); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() { return Text.Of(x, y, z, w); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() { return Text.Of(x, y, z, w); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() { return Text.Of(x, y, width, height); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() { return Text.Of(r, g, b, a); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() { return "(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }
}
