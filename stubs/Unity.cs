// Stand-in for the Unity engine: game objects, components, frames, audio sources and the loading of an audio clip.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NAudio.Wave;

namespace UnityEngine
{
    /// <summary>
    /// GameObject.Step makes one frame: coroutines first, then Invokes that are due by wall-clock
    /// time rather than game time, then Update; Start is never called, unlike in Unity.
    /// </summary>
    public enum HideFlags { HideAndDontSave }
    public enum AudioType { MPEG }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>Calls the object's OnDestroy, and that of each component of a game object.</summary>
        public static void Destroy(Object obj)
        {
            // OnDestroy runs at once and the components stay in the list, whereas Unity destroys
            // them at the end of the frame.
            if (obj is GameObject go) go.components.ForEach(c => c.Call("OnDestroy"));
            else obj.Call("OnDestroy");
        }

        /// <summary>Calls a method of the object by name, as Unity calls Awake, Update and Invoke's targets.</summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        /// <summary>One frame: each behaviour's coroutines, due Invokes and Update.</summary>
        public void Step()
        {
            foreach (var component in components.ToArray())
                (component as MonoBehaviour)?.Step();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        readonly List<(string method, double due)> invokes = new List<(string, double)>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }

        public void Invoke(string methodName, float time) => invokes.Add((methodName, clock.Elapsed.TotalSeconds + time));

        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);

        internal void Step()
        {
            // A coroutine resumes every frame whatever it yielded, and before Update; Unity waits
            // on the yielded instruction and resumes the coroutine after Update.
            coroutines.RemoveAll(c => !c.MoveNext());
            foreach (var due in invokes.FindAll(i => i.due <= clock.Elapsed.TotalSeconds))
            {
                invokes.Remove(due);
                Call(due.method);
            }
            Call("Update");
        }
    }

    public class AudioClip
    {
        public float length { get; internal set; }
    }

    /// <summary>There is no sound output here: Play and Stop print what they do.</summary>
    public class AudioSource : Component
    {
        public bool playOnAwake;
        public float spatialBlend, volume = 1f;
        public AudioClip clip;
        bool playing;

        public void Play()
        {
            playing = true;
            Console.WriteLine($"AudioSource.Play: {clip.length:0.00} s at volume {volume:0.##}");
        }

        public void Stop()
        {
            if (playing) Console.WriteLine("AudioSource.Stop");
            playing = false;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, DataProcessingError }

        readonly string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string uri) { this.uri = uri; }

        /// <summary>Reads the file behind the file:// URI at once and measures its length from its MP3 frames.</summary>
        public object SendWebRequest()
        {
            try
            {
                using var stream = File.OpenRead(new Uri(uri).LocalPath);
                double seconds = 0;
                for (Mp3Frame frame; (frame = Mp3Frame.LoadFromStream(stream)) != null;)
                    seconds += (double)frame.SampleCount / frame.SampleRate;
                if (seconds == 0) throw new InvalidDataException("no MP3 frame in " + uri);
                clip = new AudioClip { length = (float)seconds };
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.DataProcessingError;
                error = ex.Message;
            }
            // Null rather than an operation to wait on; the request has already finished by the
            // time it returns.
            return null;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
