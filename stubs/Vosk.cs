// Replacement for the Vosk binding: hands recognition on to Debian's pocketsphinx (libpocketsphinx3, pocketsphinx-en-us).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Vosk
{
    /// <summary>
    /// Recognition runs in pocketsphinx: the recognizer opens an utterance when it is built, and
    /// AcceptWaveform closes and reopens it once speech turns to silence, keeping that utterance's
    /// text for Result.
    /// </summary>
    public static class Vosk
    {
        internal static bool quiet;

        /// <summary>A level below 0 silences pocketsphinx' own log.</summary>
        public static void SetLogLevel(int level) => quiet = level < 0;
    }

    /// <summary>A folder laid out as pocketsphinx-en-us installs it: en-us/, en-us.lm.bin, cmudict-en-us.dict.</summary>
    public class Model : IDisposable
    {
        internal readonly string path;
        /// <summary>
        /// Nothing loads here, unlike Vosk's Model; a wrong folder only shows up when
        /// VoskRecognizer throws.
        /// </summary>
        public Model(string path) { this.path = path; }
        public void Dispose() { }
    }

    public class VoskRecognizer : IDisposable
    {
        const string Ps = "libpocketsphinx.so.3";
        [DllImport(Ps)] static extern IntPtr ps_args();
        [DllImport("libsphinxbase.so.3")] static extern IntPtr cmd_ln_parse_r(IntPtr cmdln, IntPtr defn, int argc, string[] argv, int strict);
        [DllImport(Ps)] static extern IntPtr ps_init(IntPtr config);
        [DllImport(Ps)] static extern int ps_start_utt(IntPtr ps);
        [DllImport(Ps)] static extern int ps_process_raw(IntPtr ps, byte[] data, UIntPtr samples, int noSearch, int fullUtt);
        [DllImport(Ps)] static extern byte ps_get_in_speech(IntPtr ps);
        [DllImport(Ps)] static extern int ps_end_utt(IntPtr ps);
        [DllImport(Ps)] static extern IntPtr ps_get_hyp(IntPtr ps, IntPtr score);
        [DllImport(Ps)] static extern int ps_free(IntPtr ps);

        IntPtr ps;
        bool inSpeech;
        string text = "";

        public VoskRecognizer(Model model, float sampleRate)
        {
            string[] argv = { "-hmm", Path.Combine(model.path, "en-us"), "-lm", Path.Combine(model.path, "en-us.lm.bin"),
                "-dict", Path.Combine(model.path, "cmudict-en-us.dict"), "-samprate", sampleRate.ToString(CultureInfo.InvariantCulture),
                "-logfn", Vosk.quiet ? "/dev/null" : "/dev/stderr" };
            IntPtr config = cmd_ln_parse_r(IntPtr.Zero, ps_args(), argv.Length, argv, 1);
            if (config != IntPtr.Zero) ps = ps_init(config);
            if (ps == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx could not start on the model in " + model.path);
            ps_start_utt(ps);
        }

        /// <summary>Feeds 16-bit samples; true when an utterance has ended (in speech before this chunk, not after it).</summary>
        public bool AcceptWaveform(byte[] data, int length)
        {
            ps_process_raw(ps, data, (UIntPtr)(length / 2), 0, 0);
            bool wasInSpeech = inSpeech;
            inSpeech = ps_get_in_speech(ps) != 0;
            if (!wasInSpeech || inSpeech) return false;
            ps_end_utt(ps);
            text = Hypothesis();
            ps_start_utt(ps);
            return true;
        }

        public string Result() => "{\"text\" : \"" + text + "\"}";

        public string PartialResult() => "{\"partial\" : \"" + Hypothesis() + "\"}";

        /// <summary>Drops the utterance under way.</summary>
        public void Reset()
        {
            ps_end_utt(ps);
            ps_start_utt(ps);
            inSpeech = false;
        }

        string Hypothesis() => Marshal.PtrToStringAnsi(ps_get_hyp(ps, IntPtr.Zero)) ?? "";

        public void Dispose()
        {
            if (ps != IntPtr.Zero) ps_free(ps);
            ps = IntPtr.Zero;
        }
    }
}
