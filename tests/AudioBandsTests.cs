/*
 * These tests check AudioBands by writing temporary stereo WAV files whose tone switches from band
 * 4 to band 12 at one second. They then poll At until non-zero levels appear and check which band
 * is loudest. Each test owns one AudioBands, disposes it, and deletes its files in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class AudioBandsTests
{
    const int Rate = 22050, Low = 4, High = 12;

    /// <summary>
    /// Two seconds of 16-bit stereo: the centre of band 4 in the first second, of band 12 in the
    /// second. Band n is centred on 72·125^(n/17) Hz.
    /// </summary>
    static string Tones()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        int frames = 2 * Rate;
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size is the 44-byte header minus 8, plus the data; each frame is 2 channels
            // × 2 bytes, so 44100 frames give 176400 data bytes.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 4); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes long and describes PCM with 2 channels, a byte rate of
            // Rate·4, a block align of 4 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Rate); w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 4);
            for (int i = 0; i < frames; i++)
            {
                // Band 4 comes out near 224 Hz and band 12 near 2175 Hz; an amplitude of 3000
                // stays well inside the short range.
                var v = (short)(3000 * Math.Sin(2 * Math.PI * 72 * Math.Pow(125, (i < Rate ? Low : High) / 17.0) * i / Rate));
                w.Write(v); w.Write(v);
            }
        }
        return path;
    }
    /// <summary>
    /// At returns what the worker last published, so it is asked again until levels appear.
    /// </summary>
    static float[] Levels(AudioBands bands, string path, double seconds)
    {
        // At polls every 10 ms for up to 10 s; on a timeout it returns zeros, so Loudest gives
        // index 0 and the assertion fails.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(10))
        {
            var levels = bands.At(path, seconds);
            if (levels.Any(l => l > 0)) return levels;
        }
        return new float[AudioBands.Count];
    }
    /// <summary>
    /// Ties go to the lowest index.
    /// </summary>
    static int Loudest(float[] levels) { return Array.IndexOf(levels, levels.Max()); }
    static void Zeros(float[] levels) { Assert.All(levels, l => Assert.Equal(0f, l)); }

    [Fact]
    public void LoudestBandFollowsTheToneReadingForwardAndAfterJumpingBack()
    {
        string path = Tones();
        try
        {
            using (var bands = new AudioBands())
            {
                Assert.Equal(Low, Loudest(Levels(bands, path, .5)));
                Assert.Equal(High, Loudest(Levels(bands, path, 1.5)));
                Assert.Equal(Low, Loudest(Levels(bands, path, .5)));
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AJumpOrAnotherFileShowsZerosAtOnceWhileASmallMoveKeepsTheLevels()
    {
        string path = Tones(), other = Tones();
        try
        {
            using (var bands = new AudioBands())
            {
                Assert.Equal(Low, Loudest(Levels(bands, path, .5)));
                // At is not polled here, so the levels from 0.5 s must still be shown after this
                // 0.2 s move.
                Assert.Equal(Low, Loudest(bands.At(path, .7)));
                Zeros(bands.At(other, .7));
                Assert.Equal(Low, Loudest(Levels(bands, other, .7)));
                // A one-second jump in the same file must give zeros at once.
                Zeros(bands.At(other, 1.5));
            }
        }
        finally { File.Delete(path); File.Delete(other); }
    }

    [Fact]
    public void AFileThatCannotBeDecodedLeavesZerosAndTheNextFileStillGetsLevels()
    {
        string bad = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav"), good = Tones();
        File.WriteAllText(bad, "no es audio");
        try
        {
            using (var bands = new AudioBands())
            {
                // The bad file gives zeros for about 300 ms, and a failed decode must still leave
                // later files working.
                for (int i = 0; i < 30; i++, Thread.Sleep(10)) Zeros(bands.At(bad, .5));
                Assert.Equal(High, Loudest(Levels(bands, good, 1.5)));
            }
        }
        finally { File.Delete(bad); File.Delete(good); }
    }
}
