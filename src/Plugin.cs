/*
 * Listens to a microphone, runs Vosk speech recognition on a background thread, and plays a
 * bundled mp3 when a recognized word starts with one of the configured prefixes. NAudio's
 * recording callback copies each 16 kHz mono 16-bit buffer into a blocking queue, and the worker
 * thread feeds those chunks to the recognizer. When a keyword matches outside the cooldown, the
 * worker sets a volatile flag. Update, on the Unity main thread, consumes that flag, checks the
 * game condition and plays the clip for up to one second. OnDestroy stops recording and completes
 * the queue, which ends the worker loop and disposes the recognizer and model.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using NAudio.Wave;
using UnityEngine;
using UnityEngine.Networking;
using Vosk;

namespace TalteTec
{
    [BepInPlugin("gallanex.taltetec", "TalteTec", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        ConfigEntry<string> cfgKeywords;
        ConfigEntry<int> cfgMicDevice;
        ConfigEntry<float> cfgVolume;
        ConfigEntry<float> cfgCooldown;
        ConfigEntry<bool> cfgLogSpeech;
        ConfigEntry<bool> cfgOnSentenceEnd;
        ConfigEntry<int> cfgGameCondition;

        string pluginDir;
        string[] keywords;

        AudioSource audioSource;
        AudioClip clip;

        Model model;
        VoskRecognizer recognizer;
        WaveInEvent waveIn;
        Thread worker;
        /// <summary>
        /// Hands audio chunks from the NAudio callback thread to the worker thread; completing it
        /// is what lets the consuming loop finish.
        /// </summary>
        readonly BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>();
        /// <summary>
        /// Set by the worker and cleared by Update, so playback happens on the main thread and not
        /// on the recognition thread.
        /// </summary>
        volatile bool triggerRequested;

        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts far in the past so the first match always passes the cooldown: at 500 ms, 500 -
        /// (-100000) = 100500 is well over the 2000 ms default.
        /// </summary>
        long lastTriggerMs = -100000;

        /// <summary>
        /// Captures the string value of the first "text" or "partial" field in the recognizer's
        /// JSON output.
        /// </summary>
        static readonly Regex TextRegex = new Regex("\"(?:text|partial)\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.Compiled);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string path);

        void Awake()
        {
            Log = Logger;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            cfgKeywords = Config.Bind("General", "Keywords", "barnab,barni,barny",
                "Début des mots à détecter, séparés par des virgules (minuscules). 'barnab' couvre aussi 'barnabe'.");
            cfgOnSentenceEnd = Config.Bind("General", "TriggerOnSentenceEnd", true,
                "true = le son se déclenche à la fin de la phrase. false = dès que le mot est entendu.");
            cfgMicDevice = Config.Bind("General", "MicDevice", -1,
                "Numéro du micro (-1 = micro par défaut de Windows).");
            cfgVolume = Config.Bind("General", "Volume", 1f, "Volume du son (0 à 1).");
            cfgCooldown = Config.Bind("General", "CooldownSeconds", 2f,
                "Délai minimum entre deux déclenchements.");
            cfgLogSpeech = Config.Bind("General", "LogSpeech", true,
                "Affiche dans les logs ce que Vosk comprend (pratique pour régler les mots).");
            cfgGameCondition = Config.Bind("General", "GameCondition", 1,
                "0 = toujours actif ; 1 = seulement dans une partie (vaisseau ou lune) ; 2 = seulement quand le vaisseau a atterri sur une lune.");

            // "Barnab, barni" becomes ["barnab", "barni"]; an entry made only of spaces trims to
            // an empty string, which ContainsKeyword skips.
            keywords = cfgKeywords.Value.ToLowerInvariant()
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < keywords.Length; i++) keywords[i] = keywords[i].Trim();

            pluginDir = Path.GetDirectoryName(Info.Location);

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = cfgVolume.Value;

            StartCoroutine(LoadClip());

            worker = new Thread(VoiceLoop) { IsBackground = true, Name = "TalteTec-Vosk" };
            worker.Start();

            Log.LogInfo("TalteTec chargé !");
        }

        IEnumerator LoadClip()
        {
            string path = Path.Combine(pluginDir, "sound.mp3");
            if (!File.Exists(path))
            {
                Log.LogError("sound.mp3 introuvable : " + path);
                yield break;
            }

            // UnityWebRequest loads by URI, so the local path is turned into a file URI first.
            string uri = new Uri(path).AbsoluteUri;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogError("Chargement du mp3 impossible : " + req.error);
                    yield break;
                }
                clip = DownloadHandlerAudioClip.GetContent(req);
                Log.LogInfo("sound.mp3 chargé (" + clip.length.ToString("0.00") + " s)");
            }
        }

        void VoiceLoop()
        {
            try
            {
                // Les dépendances natives (libvosk.dll et ses .dll auxiliaires)
                // sont dans le dossier du plugin : on l'ajoute au chemin de recherche DLL.
                SetDllDirectory(pluginDir);
                // Loads the native library from the plugin folder before any Vosk call needs it.
                LoadLibrary(Path.Combine(pluginDir, "libvosk.dll"));
                Vosk.Vosk.SetLogLevel(-1);

                string modelPath = Path.Combine(pluginDir, "model");
                if (!Directory.Exists(modelPath))
                {
                    Log.LogError("Dossier 'model' introuvable : " + modelPath);
                    return;
                }

                model = new Model(modelPath);
                // The 16000 Hz rate must match the sample rate of the WaveFormat set just below.
                recognizer = new VoskRecognizer(model, 16000.0f);

                waveIn = new WaveInEvent
                {
                    DeviceNumber = cfgMicDevice.Value,
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = 100
                };
                waveIn.DataAvailable += (s, e) =>
                {
                    // Once the queue is completed, further Add calls would throw, so late
                    // callbacks are dropped.
                    if (queue.IsAddingCompleted) return;
                    // Copies only the recorded bytes, so each queued chunk owns its data instead
                    // of sharing the event's buffer.
                    byte[] copy = new byte[e.BytesRecorded];
                    Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
                    queue.Add(copy);
                };
                waveIn.StartRecording();
                Log.LogInfo("Écoute du micro démarrée (Vosk).");

                // Blocks while waiting for chunks and ends only after CompleteAdding has been
                // called and the queue is empty.
                foreach (byte[] chunk in queue.GetConsumingEnumerable())
                    ProcessAudio(chunk);
            }
            catch (Exception ex)
            {
                Log.LogError("Erreur reconnaissance vocale : " + ex);
            }
            finally
            {
                // Both fields are still null if the model folder was missing, hence the
                // null-conditional calls.
                recognizer?.Dispose();
                model?.Dispose();
            }
        }

        void ProcessAudio(byte[] chunk)
        {
            bool finalResult = recognizer.AcceptWaveform(chunk, chunk.Length);

            // In sentence-end mode, partial results are ignored and only completed utterances are
            // checked.
            if (cfgOnSentenceEnd.Value && !finalResult)
                return;

            string json = finalResult ? recognizer.Result() : recognizer.PartialResult();
            Match m = TextRegex.Match(json);
            if (!m.Success) return;

            string text = m.Groups[1].Value.Trim();
            if (text.Length == 0) return;

            if (finalResult && cfgLogSpeech.Value)
                Log.LogInfo("[Vosk] \"" + text + "\"");

            if (!ContainsKeyword(text)) return;

            long now = clock.ElapsedMilliseconds;
            // With a 2 s cooldown the limit is 2000 ms, so a match 1500 ms after the last trigger
            // is dropped.
            if (now - lastTriggerMs < (long)(cfgCooldown.Value * 1000f)) return;
            lastTriggerMs = now;

            triggerRequested = true;
            // Clears the pending utterance so the words just matched do not trigger again from the
            // next partial result.
            recognizer.Reset();
        }

        bool ContainsKeyword(string text)
        {
            // Matching is by prefix on each space-separated word: in "salut barnabe", "barnabe"
            // starts with "barnab".
            foreach (string word in text.ToLowerInvariant().Split(' '))
            {
                foreach (string kw in keywords)
                    if (kw.Length > 0 && word.StartsWith(kw)) return true;
            }
            return false;
        }

        void Update()
        {
            if (!triggerRequested) return;
            triggerRequested = false;
            // A request made while the game condition fails is discarded, not kept for later.
            if (!IsGameActive()) return;
            PlaySound();
        }

        void PlaySound()
        {
            if (clip == null) return;
            // Cancels any pending stop so a retrigger gets its own full second of playback.
            CancelInvoke("StopSound");
            audioSource.Stop();
            audioSource.clip = clip;
            audioSource.volume = cfgVolume.Value;
            audioSource.Play();
            // Cuts the sound off after one second, whatever the clip's length.
            Invoke("StopSound", 1f);
        }

        void StopSound()
        {
            audioSource.Stop();
        }

        void OnDestroy()
        {
            try { waveIn?.StopRecording(); } catch { }
            try { waveIn?.Dispose(); } catch { }
            // Completing the queue releases the worker from GetConsumingEnumerable so it can
            // dispose the recognizer.
            if (!queue.IsAddingCompleted) queue.CompleteAdding();
        }

        bool IsGameActive()
        {
            // 1 requires a round instance, 2 also requires the ship to have landed, and 0 or any
            // other value is always active.
            switch (cfgGameCondition.Value)
            {
                case 1:
                    return StartOfRound.Instance != null;
                case 2:
                    return StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;
                default:
                    return true;
            }
        }
    }
}
