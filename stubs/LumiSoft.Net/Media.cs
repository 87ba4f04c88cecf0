// Replacement for LumiSoft.Net.Media, which the registry does not serve. The sound card is a
// device and is not rebuilt: AudioIn and AudioOut each hold one plain stand-in device; the input
// gives silence and the output drops what it gets. Sound is 16-bit mono PCM at 8000 Hz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LumiSoft.Net.Media.Codec.Audio;
using LumiSoft.Net.RTP;

namespace LumiSoft.Net.Media
{
    /// <summary>
    /// Stand-in for a sound output: it takes sound and drops it.
    /// </summary>
    public class AudioOutDevice
    {
        internal void Write(byte[] pcm)
        {
        }
    }

    /// <summary>
    /// Stand-in for a sound input: it gives silence.
    /// </summary>
    public class AudioInDevice
    {
        internal byte[] Read(int bytes)
        {
            return new byte[bytes];
        }
    }

    public static class AudioOut
    {
        private static readonly AudioOutDevice[] devices = { new AudioOutDevice() };

        public static AudioOutDevice[] Devices
        {
            get { return devices; }
        }
    }

    public static class AudioIn
    {
        private static readonly AudioInDevice[] devices = { new AudioInDevice() };

        public static AudioInDevice[] Devices
        {
            get { return devices; }
        }
    }

    /// <summary>
    /// Plays a WAV file to a device, in real time, until Stop.
    /// </summary>
    public class WavePlayer
    {
        private readonly AudioOutDevice device;
        private ManualResetEvent stop = new ManualResetEvent(false);

        public WavePlayer(AudioOutDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Reads file now and plays its sound count times over, or until Stop.
        /// </summary>
        public void Play(string file, int count)
        {
            byte[] wave = File.ReadAllBytes(file);
            int byteRate = 16000;
            byte[] sound = new byte[0];
            for (int chunk = 12; chunk + 8 <= wave.Length; )
            {
                string id = Encoding.ASCII.GetString(wave, chunk, 4);
                int size = Math.Min(BitConverter.ToInt32(wave, chunk + 4), wave.Length - chunk - 8);
                if (id == "fmt ")
                    byteRate = BitConverter.ToInt32(wave, chunk + 16);
                if (id == "data")
                {
                    sound = new byte[size];
                    Array.Copy(wave, chunk + 8, sound, 0, size);
                }
                chunk += 8 + size + (size & 1);
            }
            Stop();
            ManualResetEvent stopThis = stop = new ManualResetEvent(false);
            // 20 ms of sound at a time, each after the last has had its time.
            int frame = Math.Max(1, byteRate / 50);
            new Thread(() =>
            {
                for (int round = 0; round < count; round++)
                {
                    for (int offset = 0; offset < sound.Length; offset += frame)
                    {
                        byte[] part = new byte[Math.Min(frame, sound.Length - offset)];
                        Array.Copy(sound, offset, part, 0, part.Length);
                        device.Write(part);
                        if (stopThis.WaitOne(20))
                            return;
                    }
                }
            }) { IsBackground = true, Name = "WavePlayer" }.Start();
        }

        public void Stop()
        {
            stop.Set();
        }
    }

    /// <summary>
    /// Sends a device's sound over RTP: every frame of audioFrameSize milliseconds, encoded with
    /// the codec of the session's payload type.
    /// </summary>
    public class AudioIn_RTP
    {
        private readonly AudioInDevice device;
        private readonly int audioFrameSize;
        private readonly Dictionary<int, AudioCodec> codecs;
        private readonly RTP_SendStream stream;
        private Timer timer;

        public AudioIn_RTP(AudioInDevice device, int audioFrameSize, Dictionary<int, AudioCodec> codecs, RTP_SendStream stream)
        {
            this.device = device;
            this.audioFrameSize = audioFrameSize;
            this.codecs = codecs;
            this.stream = stream;
        }

        /// <summary>
        /// Starts sending; it stops at Stop, or when the session is closed.
        /// </summary>
        public void Start()
        {
            timer = new Timer(o =>
            {
                AudioCodec codec;
                if (stream.Session.IsClosed)
                    timer.Dispose();
                else if (codecs.TryGetValue(stream.Session.Payload, out codec))
                    stream.Send(codec.Encode(device.Read(8000 * audioFrameSize / 1000 * 2)));
            }, null, audioFrameSize, audioFrameSize);
        }

        public void Stop()
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Plays what an RTP stream receives on a device, decoded with the codec of each packet's
    /// payload type.
    /// </summary>
    public class AudioOut_RTP
    {
        private readonly AudioOutDevice device;
        private readonly RTP_ReceiveStream stream;
        private readonly Dictionary<int, AudioCodec> codecs;

        public AudioOut_RTP(AudioOutDevice device, RTP_ReceiveStream stream, Dictionary<int, AudioCodec> codecs)
        {
            this.device = device;
            this.stream = stream;
            this.codecs = codecs;
        }

        public void Start()
        {
            stream.PacketReceived += Play;
        }

        public void Stop()
        {
            stream.PacketReceived -= Play;
        }

        private void Play(int payloadType, byte[] payload)
        {
            AudioCodec codec;
            if (codecs.TryGetValue(payloadType, out codec))
                device.Write(codec.Decode(payload));
        }
    }
}
