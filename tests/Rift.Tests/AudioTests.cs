using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Rift.Audio;
using UnityEngine;
using Xunit;

namespace Rift.Tests
{
    [Collection("world")]
    public class AudioTests
    {
        [Fact]
        public void EmbeddedSoundsLoadProceduralOnesAreMadeAndVolumeFollowsTheMaster()
        {
            World.Get();
            Assert.True(AudioFileLoader.WaveBlastClip.length > 0f);
            string[] names = typeof(Plugin).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("Rift.asset.") && n.EndsWith(".wav")).Select(n => n["Rift.asset.".Length..^4]).ToArray();
            Assert.True(names.Length > 50);
            Assert.All(names, n => Assert.True(SealAudio.Clip(n)?.samples > 0, n));

            var volume = Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Bind("General", "masterVolumePercent", 100d);
            double old = volume.Value;
            volume.Value = 50d;
            try
            {
                Assert.True(SealAudio.PlayEmbedded("seal_appear", new Vector3(-47000, 0, 0), 0.8f, 90f, 0f));
                AudioSource src = UnityEngine.Object.FindObjectsOfType<AudioSource>().Last(s => s.gameObject.name == "Rift_SealSfx");
                Assert.Equal((0.4f, 90f), (src.volume, src.maxDistance));
            }
            finally { volume.Value = old; }

            ProceduralAudio.PlayCountdownBeep();
            AudioSource beep = UnityEngine.Object.FindObjectsOfType<AudioSource>().Last(s => s.gameObject.name == "Rift_CountdownBeepSfx");
            Assert.Equal(3969, beep.clip.samples);
        }

        private static byte[] Wav(short bits, short channels, byte[] extraChunk, params short[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(8000);
            w.Write(8000 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (extraChunk != null) { w.Write("LIST".ToCharArray()); w.Write(extraChunk.Length); w.Write(extraChunk); if (extraChunk.Length % 2 == 1) w.Write((byte)0); }
            w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
            return ms.ToArray();
        }

        [Fact]
        public void DecodeReadsPcm16AfterPaddedChunksAndRejectsOthers()
        {
            AudioClip clip = SealAudio.Decode("t", Wav(16, 2, new byte[] { 1, 2, 3 }, -32768, 16384, 0, 8192, 5));
            Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
            var data = new float[4];
            clip.GetData(data, 0);
            Assert.Equal(new[] { -1f, 0.5f, 0f, 0.25f }, data);
            Assert.Throws<InvalidDataException>(() => SealAudio.Decode("t", Wav(8, 1, null, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20)));
            Assert.Throws<InvalidDataException>(() => SealAudio.Decode("t", new byte[64]));
        }
    }
}
