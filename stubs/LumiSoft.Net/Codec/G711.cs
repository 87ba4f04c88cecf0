// Replacement for LumiSoft.Net.Media.Codec.Audio, which the registry does not serve: the G.711
// codecs, u-law (PCMU, RTP payload type 0) and A-law (PCMA, payload type 8). Sound is 16-bit
// little-endian PCM; each sample is one byte on the wire.
namespace LumiSoft.Net.Media.Codec.Audio
{
    public abstract class AudioCodec
    {
        internal byte[] Encode(byte[] pcm)
        {
            byte[] encoded = new byte[pcm.Length / 2];
            for (int i = 0; i < encoded.Length; i++)
                encoded[i] = Encode((short)(pcm[2 * i] | pcm[2 * i + 1] << 8));
            return encoded;
        }

        internal byte[] Decode(byte[] encoded)
        {
            byte[] pcm = new byte[encoded.Length * 2];
            for (int i = 0; i < encoded.Length; i++)
            {
                short sample = Decode(encoded[i]);
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            return pcm;
        }

        internal abstract byte Encode(short sample);

        internal abstract short Decode(byte code);

        /// <summary>
        /// The segment of a magnitude: the number of times it must be halved to fit below first
        /// (at most 8).
        /// </summary>
        protected static int Segment(int magnitude, int first)
        {
            int segment = 0;
            for (int end = first; segment < 8 && magnitude > end; end = end << 1 | 1)
                segment++;
            return segment;
        }
    }

    /// <summary>
    /// G.711 u-law.
    /// </summary>
    public class PCMU : AudioCodec
    {
        private const int Bias = 0x84;

        internal override byte Encode(short sample)
        {
            int value = sample >> 2;
            int mask = 0xFF;
            if (value < 0)
            {
                value = -value;
                mask = 0x7F;
            }
            value = System.Math.Min(value, 8159) + (Bias >> 2);
            int segment = Segment(value, 0x3F);
            if (segment >= 8)
                return (byte)(0x7F ^ mask);
            return (byte)((segment << 4 | (value >> (segment + 1) & 0x0F)) ^ mask);
        }

        internal override short Decode(byte code)
        {
            int value = ~code;
            int magnitude = (((value & 0x0F) << 3) + Bias) << ((value & 0x70) >> 4);
            return (short)((value & 0x80) != 0 ? Bias - magnitude : magnitude - Bias);
        }
    }

    /// <summary>
    /// G.711 A-law.
    /// </summary>
    public class PCMA : AudioCodec
    {
        internal override byte Encode(short sample)
        {
            int value = sample >> 3;
            int mask = 0xD5;
            if (value < 0)
            {
                value = -value - 1;
                mask = 0x55;
            }
            int segment = Segment(value, 0x1F);
            if (segment >= 8)
                return (byte)(0x7F ^ mask);
            int code = segment << 4 | (segment < 2 ? value >> 1 : value >> segment) & 0x0F;
            return (byte)(code ^ mask);
        }

        internal override short Decode(byte code)
        {
            int value = code ^ 0x55;
            int segment = (value & 0x70) >> 4;
            int magnitude = (value & 0x0F) << 4;
            magnitude += segment == 0 ? 8 : 0x108;
            if (segment > 1)
                magnitude <<= segment - 1;
            return (short)((value & 0x80) != 0 ? magnitude : -magnitude);
        }
    }
}
