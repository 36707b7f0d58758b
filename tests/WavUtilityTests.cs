/*
 * Checks how WavUtility.ToAudioClip turns WAV bytes into an AudioClip. Wav builds each file in
 * memory, and Samples reads every float back out of the clip. The tests cover 8-, 16- and 32-bit
 * decoding, a chunk that must be skipped before the data, and files that must give null.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShellShock.Tests
{
    public class WavUtilityTests
    {
        // Builds a WAV with "fmt " right after the RIFF header, an optional chunk, then "data".
        private static byte[] Wav(short channels, int rate, short bits, byte[] data, string riff = "RIFF", string extraChunk = null, bool withData = true)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(riff.ToCharArray());
                writer.Write(0); // the RIFF size, which WavUtility does not read
                writer.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk body is 16 bytes: format tag, channels, rate, byte rate, block
                // align and bits.
                writer.Write(16);
                // Format tag 1 is written for every bit depth, the 32-bit float case included.
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(rate);
                // Bytes per second; for 16-bit stereo at 22050 Hz that is 22050 × 2 × 2 = 88200.
                writer.Write(rate * channels * bits / 8);
                // Bytes per frame; 16-bit stereo gives 2 × 16 / 8 = 4.
                writer.Write((short)(channels * bits / 8));
                writer.Write(bits);
                if (extraChunk != null)
                {
                    writer.Write(extraChunk.ToCharArray());
                    // The extra chunk's size, 4, covers just the INFO tag that follows it.
                    writer.Write(4);
                    writer.Write("INFO".ToCharArray());
                }
                if (withData)
                {
                    writer.Write("data".ToCharArray());
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static float[] Samples(AudioClip clip)
        {
            // samples counts frames, so the buffer needs one float per channel in each frame.
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            return samples;
        }

        /// <summary>
        /// Each short becomes two bytes in BitConverter's byte order.
        /// </summary>
        private static byte[] Shorts(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        [Fact]
        public void SixteenBitStereoGivesFramesAtTheFileRate()
        {
            // Six shorts over two channels make three frames; 16384 / 32768 gives 0.5, and -32768
            // gives -1.
            AudioClip clip = WavUtility.ToAudioClip(Wav(2, 22050, 16, Shorts(16384, -32768, 0, 0, 0, 0)), "beat");

            Assert.Equal("beat", clip.name);
            Assert.Equal((3, 2, 22050), (clip.samples, clip.channels, clip.frequency));
            Assert.Equal(new[] { 0.5f, -1f, 0f, 0f, 0f, 0f }, Samples(clip));
        }

        [Fact]
        public void EightBitIsUnsignedAroundTheMiddle()
        {
            AudioClip clip = WavUtility.ToAudioClip(Wav(1, 8000, 8, new byte[] { 0, 128, 255 }));

            // Each byte maps to (b - 128) / 128, so 0 gives -1, 128 gives 0 and 255 tops out just
            // under 1.
            Assert.Equal(new[] { -1f, 0f, 127f / 128f }, Samples(clip));
        }

        [Fact]
        public void ThirtyTwoBitFloatIsClamped()
        {
            byte[] data = new[] { 2f, -0.25f, -3f }.SelectMany(BitConverter.GetBytes).ToArray();

            // 2 and -3 lie outside -1 to 1 and come back clamped, while -0.25 passes through
            // unchanged.
            Assert.Equal(new[] { 1f, -0.25f, -1f }, Samples(WavUtility.ToAudioClip(Wav(1, 48000, 32, data))));
        }

        [Fact]
        public void ChunkBeforeDataIsSkipped()
        {
            // The LIST chunk sits between fmt and data, yet the samples still come out as 0.5 and
            // 0.25.
            AudioClip clip = WavUtility.ToAudioClip(Wav(1, 44100, 16, Shorts(16384, 8192), extraChunk: "LIST"));

            Assert.Equal(new[] { 0.5f, 0.25f }, Samples(clip));
        }

        [Fact]
        public void UnreadableFilesGiveNull()
        {
            // A RIFX tag, a file with no data chunk and 24-bit samples each give null rather than
            // a clip.
            Assert.Null(WavUtility.ToAudioClip(Wav(1, 44100, 16, Shorts(1), riff: "RIFX")));
            Assert.Null(WavUtility.ToAudioClip(Wav(1, 44100, 16, Shorts(1), withData: false)));
            Assert.Null(WavUtility.ToAudioClip(Wav(1, 44100, 24, new byte[] { 1, 2, 3 })));
        }
    }
}
