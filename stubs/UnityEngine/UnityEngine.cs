// Stand-in for the Unity engine, which can't run here: only the members that the game's scripts call,
// doing their work with .NET (console logs, files beside the program, real HTTP).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }
        public static void LogError(object message) {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application {
        //Settable here, so that the example and the tests pick a folder
        public static string persistentDataPath = Path.GetTempPath().TrimEnd('/');
    }

    public class TextAsset {
        public string text;
    }

    public static class Resources {
        //Loads Resources/<path>.json beside the program as a TextAsset, else null
        public static object Load(string path, Type type) {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            return File.Exists(file) ? new TextAsset { text = File.ReadAllText(file) } : null;
        }
    }

    //An HTTP request that runs in the background; isDone tells when its fields are set
    public class WWW {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });
        private readonly Task task;
        public string url { get; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return task.IsCompleted; } }
        public string text { get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); } }

        public WWW(string url) : this(url, null, null) {
        }
        public WWW(string url, byte[] postData, Hashtable headers) {
            this.url = url;
            HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null) {
                request.Content = new ByteArrayContent(postData);
            }
            foreach (DictionaryEntry header in headers ?? new Hashtable()) {
                if (!request.Headers.TryAddWithoutValidation((string)header.Key, (string)header.Value)) {
                    request.Content?.Headers.TryAddWithoutValidation((string)header.Key, (string)header.Value);
                }
            }
            task = Send(request);
        }
        private async Task Send(HttpRequestMessage request) {
            try {
                using HttpResponseMessage response = await client.SendAsync(request);
                bytes = await response.Content.ReadAsByteArrayAsync();
                if ((int)response.StatusCode >= 400) {
                    error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            } catch (Exception e) {
                error = e.Message;
            }
        }
    }

    public static class Time {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        //Seconds since start
        public static float fixedTime { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public static class Random {
        public static int Range(int min, int max) {
            return System.Random.Shared.Next(min, max);
        }
    }

    //Kept for the life of the process
    public static class PlayerPrefs {
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue) {
            return ints.TryGetValue(key, out int value) ? value : defaultValue;
        }
        public static void SetInt(string key, int value) {
            ints[key] = value;
        }
    }

    public class MonoBehaviour {
        //No scene is ever unloaded here, so every object lives on already
        public static void DontDestroyOnLoad(object target) {
        }
        //Calls the named method, public or not, as Unity does
        public void SendMessage(string methodName, params object[] value) {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, value);
        }
    }

    public record struct Vector2(float x, float y);
}
