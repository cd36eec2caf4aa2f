/*
 * Computes 18 band levels for a file at a playback position, spaced on a log frequency scale. It
 * decodes the file to 16-bit PCM through Media Foundation and runs Goertzel filters over a short
 * window. Callers poll At from any thread, which stores the newest path and position under the
 * lock, wakes the worker and returns the last finished array, so each answer lags one computation
 * behind. The worker thread owns the only Reader and makes the Media Foundation calls, keeping the
 * reader open while the path is unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

// Fixed-count band levels from Goertzel filters over Media Foundation's built-in PCM decoder.
// The reader stays open while the same file is requested so nearby positions reuse decoded samples.
internal sealed class AudioBands : IDisposable {
    /// <summary>
    /// Length of every array returned by At and Levels.
    /// </summary>
    public const int Count = 18;
    private readonly object gate = new object();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly Thread worker;
    private string requested = "";
    private double seconds;
    private bool closed;
    private float[] result = new float[Count];
    /// <summary>
    /// Bumped by At on a jump, so the worker can tell that its finished result belongs to an
    /// outdated request.
    /// </summary>
    private int generation;
    public AudioBands() {
        worker = new Thread(Run) { IsBackground = true };
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }
    /// <summary>
    /// Returns the published array, not one computed for this call. Moving from 10.0 s to 10.4 s
    /// keeps the old levels, while a jump to 11.0 s or a new path swaps in zeros until the worker
    /// catches up.
    /// </summary>
    public float[] At(string path, double position) {
        lock (gate) {
            if (requested != path || Math.Abs(seconds - position) > .5) {
                generation++;
                result = new float[Count];
            }
            requested = path;
            seconds = position;
            // AutoResetEvent collapses repeated Sets, so after each wait the worker handles only
            // the newest request.
            wake.Set();
            return result;
        }
    }
    /// <summary>
    /// Only signals; the worker releases the reader and shuts down Media Foundation on its own
    /// thread.
    /// </summary>
    public void Dispose() {
        lock (gate) {
            closed = true;
            wake.Set();
        }
    }
    /// <summary>
    /// reader and active are touched only on this thread, so the lock does not guard them.
    /// </summary>
    private void Run() {
        Reader reader = null;
        string active = null;
        bool started = false;
        try {
            // If Media Foundation cannot load or start, the outer catches end the thread and At
            // keeps returning zeros.
            MF.Check(MF.MFStartup(0x00020070, 0));
            started = true;
            while (true) {
                wake.WaitOne();
                string path;
                double position;
                int id;
                lock (gate) {
                    if (closed) break;
                    path = requested;
                    position = seconds;
                    id = generation;
                }
                try {
                    // After a failure below, the reader is dropped but active keeps the path, so
                    // requests for that same path hit continue until a different path arrives.
                    if (path != active) {
                        if (reader != null) { reader.Dispose(); reader = null; }
                        active = path;
                        if (path != "") reader = new Reader(path);
                    }
                    if (reader == null) continue;
                    float[] values = reader.Levels(position);
                    // Publishes only if no jump happened while Levels ran; otherwise the zeros
                    // placed by At stay.
                    lock (gate) if (id == generation) result = values;
                } catch (Exception) {
                    if (reader != null) reader.Dispose();
                    reader = null;
                }
            }
        } catch (DllNotFoundException) {
        } catch (COMException) {
        } finally {
            if (reader != null) reader.Dispose();
            if (started) MF.MFShutdown();
        }
    }
    private sealed class Reader : IDisposable {
        private const int Audio = unchecked((int)0xfffffffd);
        private IntPtr source;
        private int rate;
        private int channels;
        private long stamp;
        private byte[] pcm = new byte[0];
        /// <summary>
        /// Opens the file and requests decoded output with 16 set on the bits key. It then reads
        /// back the negotiated type for rate and channels. On failure the source is released before
        /// rethrowing, and both temporary media types are always released.
        /// </summary>
        public Reader(string path) {
            IntPtr request = IntPtr.Zero, native = IntPtr.Zero;
            try {
                MF.Check(MF.MFCreateSourceReaderFromURL(path, IntPtr.Zero, out source));
                MF.Check(MF.MFCreateMediaType(out request));
                MF.GuidValue(request, "48eba18e-f8c9-4687-bf11-0a74c9f96a8f", "73647561-0000-0010-8000-00aa00389b71");
                MF.GuidValue(request, "f7e34c9a-42e8-4714-b74b-cb29d72c35e5", "00000001-0000-0010-8000-00aa00389b71");
                Guid bits = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
                // COM methods are called through the vtable: the first pointer in the object is
                // the table, and the slot index times pointer size selects the function.
                MF.Check(((MF.SetInt)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(request), 21 * IntPtr.Size), typeof(MF.SetInt)))(request, ref bits, 16));
                MF.Check(((MF.SetType)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(source), 7 * IntPtr.Size), typeof(MF.SetType)))(source, Audio, IntPtr.Zero, request));
                MF.Check(((MF.GetTypeFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(source), 6 * IntPtr.Size), typeof(MF.GetTypeFn)))(source, Audio, out native));
                rate = MF.Number(native, "5faeeae7-0290-4c31-9e8a-c534f68d9dba");
                channels = MF.Number(native, "37e48bf5-645e-4c5b-89de-ada9e29b696a");
                // Levels indexes interleaved 16-bit little-endian frames, so it needs a positive
                // rate, 1 to 64 channels and 16 bits.
                if (rate <= 0 || channels < 1 || channels > 64 || MF.Number(native, bits.ToString()) != 16) throw new COMException("Formato PCM");
            } catch { Dispose(); throw; }
            finally { MF.Drop(request); MF.Drop(native); }
        }
        public void Dispose() { MF.Drop(source); source = IntPtr.Zero; }
        /// <summary>
        /// Synchronously reads the next sample, updating stamp in 100 ns ticks and replacing pcm.
        /// Returns false only when flags has the value-2 bit set, which ends the Levels loop.
        /// </summary>
        private bool Read() {
            IntPtr sample = IntPtr.Zero, buffer = IntPtr.Zero;
            try {
                int actual, flags;
                MF.Check(((MF.ReadFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(source), 9 * IntPtr.Size), typeof(MF.ReadFn)))(source, Audio, 0, out actual, out flags, out stamp, out sample));
                // Cleared first, so a stream end or empty read leaves no stale bytes paired with
                // the new stamp.
                pcm = new byte[0];
                if ((flags & 2) != 0) return false;
                // A null sample counts as success with no data, so Levels simply reads again.
                if (sample == IntPtr.Zero) return true;
                MF.Check(((MF.BufferFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(sample), 41 * IntPtr.Size), typeof(MF.BufferFn)))(sample, out buffer));
                IntPtr address; int max, length;
                MF.Check(((MF.LockFn)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(buffer), 3 * IntPtr.Size), typeof(MF.LockFn)))(buffer, out address, out max, out length));
                // Copied out so pcm stays valid after the native buffer is unlocked and released.
                try { pcm = new byte[length]; Marshal.Copy(address, pcm, 0, length); }
                finally { ((MF.Unlock)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(buffer), 4 * IntPtr.Size), typeof(MF.Unlock)))(buffer); }
                return true;
            } finally { MF.Drop(buffer); MF.Drop(sample); }
        }
        public float[] Levels(double seconds) {
            float[] output = new float[Count];
            long target = (long)(seconds * TimeSpan.TicksPerSecond);
            // Seeks when the target is over 1 ms before the sample or past stamp plus max(1 s,
            // buffer duration) plus 0.5 s. For example, 17640 bytes of 44100 Hz stereo last 0.1 s,
            // so a seek happens only beyond stamp + 1.5 s.
            if (target < stamp - TimeSpan.TicksPerMillisecond || target > stamp + Math.Max(TimeSpan.TicksPerSecond, (long)pcm.Length * TimeSpan.TicksPerSecond / (channels * 2L * rate)) + 5000000) {
                // Lands 0.3 s early so later reads approach the target from before it.
                MF.Position p = new MF.Position { type = 20, value = Math.Max(0, target - 3000000) };
                Guid none = Guid.Empty;
                MF.Check(((MF.Seek)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(source), 8 * IntPtr.Size), typeof(MF.Seek)))(source, ref none, ref p));
                pcm = new byte[0];
            }
            // Each pass computes from the buffered sample or reads the next one; after 160 reads,
            // or at stream end, the zeroed output is returned.
            for (int attempt = 0; attempt < 160; attempt++) {
                int frames = pcm.Length / (channels * 2);
                // Frame index of the target in pcm, negative when the target precedes the sample;
                // 0.01 s past stamp is 100000 ticks, giving 441 at 44100 Hz.
                long offset = (target - stamp) * rate / TimeSpan.TicksPerSecond;
                if (frames > 0 && offset < frames) {
                    // A target over 40 ms before the buffered audio yields silence rather than
                    // levels from the wrong spot.
                    if (target < stamp - 400000) return output;
                    int win = Math.Min(768, frames);
                    // Centres a window of up to 768 frames on the target, clamped inside the
                    // buffer; offset 441 gives start 57.
                    int start = (int)Math.Max(0, Math.Min(frames - win, offset - win / 2));
                    double[] mono = new double[win];
                    for (int i = 0; i < win; i++) {
                        double value = 0;
                        for (int c = 0; c < channels; c++) {
                            int x = ((i + start) * channels + c) * 2;
                            value += (short)(pcm[x] | (pcm[x + 1] << 8));
                        }
                        // Averages channels, scales to -1..1 and applies a Hann window.
                        mono[i] = value / (32768.0 * channels) * (.5 - .5 * Math.Cos(2 * Math.PI * i / win));
                    }
                    for (int n = 0; n < Count; n++) {
                        // Log-spaced centres from 72 Hz at n = 0 to 72 × 125 = 9000 Hz at n = 17.
                        double hz = 72 * Math.Pow(125, n / (double)(Count - 1));
                        // Bands at or above half the rate stay 0; at 16000 Hz, centres from 8000
                        // Hz up are skipped.
                        if (hz >= rate * .5) continue;
                        double k = 2 * Math.Cos(2 * Math.PI * hz / rate), q1 = 0, q2 = 0;
                        foreach (double value in mono) { double q0 = value + k * q1 - q2; q2 = q1; q1 = q0; }
                        // Goertzel magnitude from the final two states, divided by window length;
                        // Max keeps rounding from making the root negative.
                        double power = Math.Sqrt(Math.Max(0, q1 * q1 + q2 * q2 - k * q1 * q2)) / win;
                        // Maps power 0 to 0 and reaches the cap of 1 at power 0.05, since log10(1
                        // + 0.05 × 180) = 1.
                        output[n] = (float)Math.Min(1, Math.Log10(1 + power * 180));
                    }
                    break;
                }
                if (!Read()) break;
            }
            return output;
        }
    }
    private static class MF {
        [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
        internal static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
        internal static extern int MFShutdown();
        [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
        internal static extern int MFCreateMediaType(out IntPtr type);
        [DllImport("mfreadwrite.dll", EntryPoint = "MFCreateSourceReaderFromURL", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int MFCreateSourceReaderFromURL(string url, IntPtr attributes, out IntPtr reader);
        internal delegate int GetInt(IntPtr p, ref Guid k, out int v);
        internal delegate int GetTypeFn(IntPtr p, int stream, out IntPtr type);
        internal delegate int SetGuid(IntPtr p, ref Guid k, ref Guid v);
        internal delegate int SetInt(IntPtr p, ref Guid k, int v);
        internal delegate int SetType(IntPtr p, int stream, IntPtr reserved, IntPtr type);
        internal delegate int ReadFn(IntPtr p, int stream, int control, out int actual, out int flags, out long stamp, out IntPtr sample);
        internal delegate int BufferFn(IntPtr p, out IntPtr buffer);
        internal delegate int LockFn(IntPtr p, out IntPtr data, out int max, out int length);
        internal delegate int Seek(IntPtr p, ref Guid format, ref Position position);
        internal delegate int Unlock(IntPtr p);
        /// <summary>
        /// Type tag at offset 0 and 64-bit value at offset 8, passed by reference to the seek call.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)] internal struct Position { [FieldOffset(0)] public ushort type; [FieldOffset(8)] public long value; }
        /// <summary>
        /// Negative HRESULTs become exceptions; zero and positive codes pass.
        /// </summary>
        internal static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
        /// <summary>
        /// Releases one reference, skipping null so cleanup can run on handles never obtained.
        /// </summary>
        internal static void Drop(IntPtr p) { if (p != IntPtr.Zero) Marshal.Release(p); }
        internal static void GuidValue(IntPtr p, string key, string val) {
            Guid k = new Guid(key), v = new Guid(val);
            Check(((SetGuid)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), 24 * IntPtr.Size), typeof(SetGuid)))(p, ref k, ref v));
        }
        internal static int Number(IntPtr p, string id) {
            Guid k = new Guid(id); int v;
            Check(((GetInt)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), 7 * IntPtr.Size), typeof(GetInt)))(p, ref k, out v));
            return v;
        }
    }
}
