// Stand-in for the microphone: NAudio's WaveInEvent reading 16-bit mono PCM from standard input.
using System;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>
    /// A background thread raises DataAvailable every BufferMilliseconds; buffers are sized for
    /// 16-bit mono whatever WaveFormat says, and stopping raises no RecordingStopped, unlike
    /// NAudio.
    /// </summary>
    public class WaveInEvent : IDisposable
    {
        public int DeviceNumber { get; set; } = -1;
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public int BufferMilliseconds { get; set; } = 100;
        public event EventHandler<WaveInEventArgs> DataAvailable;
        volatile bool recording;

        /// <summary>Devices -1 and 0 hear standard input in real time, then silence once it ends.</summary>
        public void StartRecording()
        {
            if (DeviceNumber != -1 && DeviceNumber != 0) throw new MmException(MmResult.BadDeviceId, "waveInOpen");
            recording = true;
            new Thread(Record) { IsBackground = true, Name = "WaveInEvent" }.Start();
        }

        void Record()
        {
            Stream input = Console.OpenStandardInput();
            int size = WaveFormat.SampleRate * 2 * BufferMilliseconds / 1000;
            var next = DateTime.UtcNow;
            while (recording)
            {
                var buffer = new byte[size];
                for (int read = 0, n = 1; read < size && n > 0; read += n) n = input.Read(buffer, read, size - read);
                next = next.AddMilliseconds(BufferMilliseconds);
                Thread.Sleep(Math.Max(0, (int)(next - DateTime.UtcNow).TotalMilliseconds));
                if (recording) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, size));
            }
        }

        public void StopRecording() => recording = false;

        public void Dispose() => StopRecording();
    }
}
