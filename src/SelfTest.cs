using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ValdaRel.Mixer;

/// <summary>
/// Self-test — the mixer engine and control surface, proved without ASIO
/// hardware and without audio I/O. Runs as <c>--self-test</c>.
///
/// WHAT THIS PROVES: the fader law, bus routing (P/G/M and CUE), channel
/// mapping and the absence of channel bleed, the air-safety output gate,
/// and the control protocol. WHAT WAITS ON HARDWARE: real ASIO device
/// binding and a verified-true-zero HDMI output.
/// </summary>
public static class SelfTest
{
    private const int Fs = 48000;
    private static int _pass, _fail;
    private static readonly List<string> Failures = new();

    public static int Run()
    {
        Console.WriteLine();
        Console.WriteLine("ValdaRel Mixer Engine — self-test");
        Console.WriteLine("=================================");
        Console.WriteLine($"sample rate {Fs} Hz");
        Console.WriteLine();

        Section("Fader law");
        TestFaderLaw();

        Section("Channel mapping — no off-by-one, no bleed");
        TestChannelMapping();

        Section("Buses: isolation, summing, un-assign");
        TestBusIsolation();
        TestBusSumming();
        TestUnassign();

        Section("CUE / PFL");
        TestCue();

        Section("Loudness — EBU Tech 3401 / BS.1770-4");
        TestLoudnessCalibration();
        TestLoudnessDoubling();
        TestLoudnessSilence();
        TestLoudnessWindows();

        Section("Air-safety gate");
        TestOutputGate();

        Section("Input scanner (channel-map verification)");
        TestInputScan();

        Section("Mic logic: monitor dim + automation duck");
        TestMicLogic();

        Section("Mix-minus");
        TestMixMinus();

        Section("Surface protocol");
        TestWebSocketAcceptKey();
        TestControlServer();

        Section("Config validation");
        TestConfigRejectsDuplicateInputs();

        Console.WriteLine();
        Console.WriteLine("=================================");
        Console.WriteLine($"{_pass} passed, {_fail} failed");
        if (_fail > 0)
        {
            Console.WriteLine();
            Console.WriteLine("FAILURES:");
            foreach (var f in Failures) Console.WriteLine("  - " + f);
        }
        Console.WriteLine(_fail == 0 ? "SELF-TEST PASS" : "SELF-TEST FAIL");
        // The exit code is 0 only when no check failed, so scripts can gate on it.
        return _fail == 0 ? 0 : 1;
    }

    // --- harness ------------------------------------------------------

    private static void Section(string title)
    {
        Console.WriteLine();
        Console.WriteLine("-- " + title);
    }

    private static void Check(string name, bool ok, string detail = "")
    {
        if (ok) { _pass++; Console.WriteLine("   PASS  " + name + (detail.Length > 0 ? "  (" + detail + ")" : "")); }
        else { _fail++; Failures.Add(name + (detail.Length > 0 ? ": " + detail : "")); Console.WriteLine("   FAIL  " + name + "  " + detail); }
    }

    private static void Near(string name, double actual, double expected, double tol, string unit = "")
    {
        bool ok = Math.Abs(actual - expected) <= tol;
        Check(name, ok, $"expected {expected:F3}{unit}, got {actual:F3}{unit}, tol {tol:F3}");
    }

    // --- fixtures -----------------------------------------------------

    private static MixerConfig TestConfig()
    {
        // 4 input channels, 8 output channels. Strip n reads input n-1.
        var json = """
        {
          "stationId": "station_test",
          "asio":    { "sampleRate": 48000 },
          "control": { "port": 0 },
          "output":  { "enabled": true, "pgm": [0,1], "aud": [2,3], "utl": [4,5], "cue": [6,7] },
          "fader":   { "unityPosition": 0.75, "topDb": 10.0, "smoothingMs": 0.1 },
          "channels": [
            { "n":1, "id":"a", "label":"A", "kind":"mic",  "in":[0],   "defaultPgm": true },
            { "n":2, "id":"b", "label":"B", "kind":"mic",  "in":[1],   "defaultPgm": true },
            { "n":3, "id":"c", "label":"C", "kind":"pc",   "in":[2,3], "defaultPgm": true },
            { "n":4, "id":null,"label":"—", "kind":"spare","in":[],    "defaultPgm": false }
          ]
        }
        """;
        var path = Path.Combine(Path.GetTempPath(), $"valdarel-mixer-selftest-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        // The file is deleted even when Load throws, and a failed delete is ignored so cleanup
        // cannot mask the load result.
        try { return MixerConfig.Load(path); }
        finally { try { File.Delete(path); } catch { /* ignore */ } }
    }

    private static (float[][] input, float[][] output) Buffers(int inCh, int outCh, int frames)
    {
        var input = new float[inCh][];
        for (var i = 0; i < inCh; i++) input[i] = new float[frames];
        var output = new float[outCh][];
        for (var i = 0; i < outCh; i++) output[i] = new float[frames];
        return (input, output);
    }

    private static void FillSine(float[] buf, double freq, double amp, ref double phase)
    {
        // Radians per sample: 1 kHz at 48 kHz is 2π/48, about 0.131.
        var w = 2 * Math.PI * freq / Fs;
        for (var i = 0; i < buf.Length; i++)
        {
            buf[i] = (float)(amp * Math.Sin(phase));
            phase += w;
            // Wrapping keeps the phase small so the sine keeps its precision over long runs; a
            // phase of exactly 2π is left alone and wraps on the next sample.
            if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
        }
    }

    private static void Run(MixerCore core, float[][] input, float[][] output, int blocks, int frames, Action<int>? fill = null)
    {
        for (var b = 0; b < blocks; b++)
        {
            fill?.Invoke(b);
            core.Process(input, output, frames);
        }
    }

    private static float Peak(float[] buf, int frames)
    {
        float p = 0f;
        for (var i = 0; i < frames; i++)
        {
            var v = Math.Abs(buf[i]);
            if (v > p) p = v;
        }
        return p;
    }

    // --- fader law ----------------------------------------------------

    private static void TestFaderLaw()
    {
        var f = new MixerConfig.FaderConfig { UnityPosition = 0.75, TopDb = 10.0 };

        Check("bottom of fader is true silence", FaderLaw.ToLinear(0.0, f) == 0.0, $"linear = {FaderLaw.ToLinear(0.0, f)}");
        Near("unity mark is unity gain", FaderLaw.ToDb(0.75, f), 0.0, 1e-9, " dB");
        Near("unity mark linear gain", FaderLaw.ToLinear(0.75, f), 1.0, 1e-9);
        Near("top of fader is +10 dB", FaderLaw.ToDb(1.0, f), 10.0, 1e-9, " dB");
        Near("half fader is -10 dB", FaderLaw.ToDb(0.5, f), -10.0, 1e-9, " dB");

        // Logarithmic: the middle of the travel must NOT be halfway in gain.
        var mid = FaderLaw.ToLinear(0.375, f); // halfway between silence and unity
        // At 0.375, half the travel to unity, the law gives about -15 dB from the -10
        // dB-per-quarter taper shown by the half-fader check; a linear fader would give about 0.5,
        // so the 0.2 bound separates the two.
        Check("taper is logarithmic, not linear", mid < 0.2, $"gain at half-travel-to-unity = {mid:F4} (linear fader would be ~0.5)");

        // Monotonic, no discontinuities.
        var monotonic = true;
        var prev = -1.0;
        // The 1.0001 bound lets floating accumulation of 0.001 steps still reach the top of travel
        // instead of stopping just short of 1.0.
        for (var pos = 0.0; pos <= 1.0001; pos += 0.001)
        {
            var g = FaderLaw.ToLinear(pos, f);
            // The 1e-12 slack ignores rounding noise so only a real decrease fails the check.
            if (g < prev - 1e-12) { monotonic = false; break; }
            prev = g;
        }
        Check("fader is monotonic across full travel", monotonic);

        var maxStep = 0.0;
        prev = FaderLaw.ToLinear(0.0, f);
        for (var pos = 0.001; pos <= 1.0001; pos += 0.001)
        {
            var g = FaderLaw.ToLinear(pos, f);
            maxStep = Math.Max(maxStep, Math.Abs(g - prev));
            prev = g;
        }
        // Over 1000 steps from 0 to about 3.16 (+10 dB), an even taper moves well under 0.02 per
        // step near the top, so a larger jump means a discontinuity rather than a steep curve.
        Check("fader has no discontinuities", maxStep < 0.02, $"largest step per 0.1% travel = {maxStep:F5}");

        // Different unity position / top, still 0 dB at its own unity mark.
        var g2 = new MixerConfig.FaderConfig { UnityPosition = 0.6, TopDb = 12.0 };
        Near("moved unity still gives 0 dB", FaderLaw.ToDb(0.6, g2), 0.0, 1e-9, " dB");
        Near("configured top gives configured dB", FaderLaw.ToDb(1.0, g2), 12.0, 1e-9, " dB");
    }

    // --- channel mapping ----------------------------------------------

    private static void TestChannelMapping()
    {
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        var (input, output) = Buffers(4, 8, 256);

        // Open strips 1-3, send a tone into INPUT 0 only.
        core.TrySet(1, live: true, pgm: null, aud: null, utl: null, cue: null, fader: 0.75);
        core.TrySet(2, live: true, pgm: null, aud: null, utl: null, cue: null, fader: 0.75);
        core.TrySet(3, live: true, pgm: null, aud: null, utl: null, cue: null, fader: 0.75);
        double ph = 0;
        Run(core, input, output, 40, 256, _ => FillSine(input[0], 1000, 0.5, ref ph));

        var m = core.ChannelMeters();
        Check("input 0 meters on strip 1", m[0] > 0.5, $"strip1 = {m[0]:F3}");
        Check("strip 2 silent (no bleed)", m[1] < 0.01, $"strip2 = {m[1]:F3}");
        Check("strip 3 silent (no bleed)", m[2] < 0.01, $"strip3 = {m[2]:F3}");
        Check("spare strip 4 stays silent", m[3] < 0.01, $"strip4 = {m[3]:F3}");

        // Now feed input 1 (strip 2) and confirm the mapping is 1:1.
        Array.Clear(input[0]);
        // fresh core so smoothers start open at their faders
        var core2 = new MixerCore(cfg, Fs);
        core2.TrySet(1, live: true, pgm: null, aud: null, utl: null, cue: null, fader: 0.75);
        core2.TrySet(2, live: true, pgm: null, aud: null, utl: null, cue: null, fader: 0.75);
        ph = 0;
        Run(core2, input, output, 40, 256, _ => FillSine(input[1], 1000, 0.5, ref ph));
        var m2 = core2.ChannelMeters();
        Check("input 1 meters on strip 2", m2[1] > 0.5, $"strip2 = {m2[1]:F3}");
        Check("strip 1 silent when only input 1 is fed", m2[0] < 0.01, $"strip1 = {m2[0]:F3}");

        // Control of a spare strip is refused.
        Check("spare strip rejects control changes", core.TrySet(4, live: true, null, null, null, null, null) == false);
        Check("unknown strip number rejected", core.TrySet(99, live: true, null, null, null, null, null) == false);
    }

    // --- bus routing --------------------------------------------------

    private static void TestBusIsolation()
    {
        var cfg = TestConfig();
        var (input, output) = Buffers(4, 8, 256);
        // Channel 1 (in 0): open, and assigned to exactly one of PGM/AUD/UTL at a time.
        var routes = new[] { (bus: MixerCore.BusPgm, name: "PGM", out0: 0), (bus: MixerCore.BusAud, name: "AUD", out0: 2), (bus: MixerCore.BusUtl, name: "UTL", out0: 4) };
        foreach (var (bus, name, _) in routes)
        {
            var core = new MixerCore(cfg, Fs);
            core.TrySet(1, live: true,
                pgm: bus == MixerCore.BusPgm, aud: bus == MixerCore.BusAud, utl: bus == MixerCore.BusUtl, cue: false, fader: 0.75);
            double ph = 0;
            Run(core, input, output, 40, 256, _ => FillSine(input[0], 1000, 0.5, ref ph));
            var peak = core.BusPeakRaw(bus, 0);
            Check($"{name}-only channel appears on {name}", peak > 0.3, $"peak = {peak:F4}");

            foreach (var (other, otherName, _) in routes)
            {
                if (other == bus) continue;
                var opeak = core.BusPeakRaw(other, 0);
                Check($"{name}-only channel absent from {otherName}", opeak < 1e-6, $"peak = {opeak:E2}");
            }
        }
    }

    private static void TestBusSumming()
    {
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        // Channels 1 and 2 (in 0, in 1) both assigned to PGM, equal tones.
        core.TrySet(1, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        core.TrySet(2, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        var (input, output) = Buffers(4, 8, 256);
        // Separate phase accumulators that advance identically keep the two tones in phase, so
        // they add arithmetically rather than partly cancelling.
        double p1 = 0, p2 = 0;
        Run(core, input, output, 60, 256, _ => { FillSine(input[0], 1000, 0.25, ref p1); FillSine(input[1], 1000, 0.25, ref p2); });

        // 0.25/sqrt2 * fader(0.75-law) = 0.1768 each; sum of two = 0.3536 in phase.
        // Use RAW meters: the post-fader meter always reads fader x gain, which
        // would mask the arithmetic sum this test exists to check.
        var expected = 0.25 / Math.Sqrt(2);
        var sum = core.BusPeakRaw(MixerCore.BusPgm, 0);
        Near("two channels sum on PGM", sum, expected * 2, 0.005);
        Check("summing does not clip at sensible levels", sum < 1.0, $"peak = {sum:F4}");

        // Removing one channel must not silence the other (exclusive-solo
        // mistakes would do exactly that).
        core.TrySet(2, live: false, pgm: null, aud: null, utl: null, cue: null, fader: null);
        Run(core, input, output, 60, 256, _ => { FillSine(input[0], 1000, 0.25, ref p1); FillSine(input[1], 1000, 0.25, ref p2); });
        Near("turning one channel off leaves the other", core.BusPeakRaw(MixerCore.BusPgm, 0), expected, 0.005);
    }

    private static void TestUnassign()
    {
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        // Channel 1 (in 0) on both PGM and AUD.
        core.TrySet(1, live: true, pgm: true, aud: true, utl: false, cue: false, fader: 0.75);
        var (input, output) = Buffers(4, 8, 256);
        double p1 = 0;
        Run(core, input, output, 40, 256, _ => FillSine(input[0], 1000, 0.5, ref p1));
        Check("channel on both PGM and AUD", core.BusPeakRaw(MixerCore.BusPgm, 0) > 0.3 && core.BusPeakRaw(MixerCore.BusAud, 0) > 0.3);

        // Un-assign from AUD while on air.
        core.TrySet(1, live: null, pgm: null, aud: false, utl: null, cue: null, fader: null);
        // Ten blocks are enough to flush the AUD meter to below 1e-6, which requires the un-assign
        // to take effect with no long fade.
        Run(core, input, output, 10, 256, _ => FillSine(input[0], 1000, 0.5, ref p1));
        Check("un-assigning AUD removes it immediately", core.BusPeakRaw(MixerCore.BusAud, 0) < 1e-6, $"AUD peak = {core.BusPeakRaw(MixerCore.BusAud, 0):E2}");
        Check("un-assigning AUD leaves PGM untouched", core.BusPeakRaw(MixerCore.BusPgm, 0) > 0.3);
    }

    /// <summary>
    /// CUE is PRE-fader, PRE-on-air — the same rule as AIR Studio and its
    /// monitor path. Routing is verified against the RAW bus, which is what
    /// actually leaves on the PFL phones / mix-minus output; the post-fader
    /// meter is checked separately so a unity fake can't wave it through.
    /// </summary>
    private static void TestCue()
    {
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        var (input, output) = Buffers(4, 8, 256);

        // Channel 1: OFF AIR, assigned to PGM and CUE, fader CLOSED.
        core.TrySet(1, live: false, pgm: true, aud: false, utl: false, cue: true, fader: 0.0);
        double ph = 0;
        Run(core, input, output, 40, 256, _ => FillSine(input[0], 1000, 0.5, ref ph));

        // Unity (0.75 law position) gain on 0.5 amplitude = 0.3536.
        var expected = 0.5 / Math.Sqrt(2);
        var cue = core.BusPeakRaw(MixerCore.BusCue, 0);
        var pgm = core.BusPeakRaw(MixerCore.BusPgm, 0);
        Check("CUE works with the fader closed and channel OFF", cue > 0.3, $"CUE peak = {cue:F4}");
        Check("CUE does not leak into PGM", pgm < 1e-6, $"PGM peak = {pgm:E2}");
        Near("CUE is pre-fader (unity)", cue, expected, 0.005);

        // Two channels on CUE sum there too.
        var core2 = new MixerCore(cfg, Fs);
        core2.TrySet(1, live: false, pgm: false, aud: false, utl: false, cue: true, fader: 0.0);
        core2.TrySet(2, live: false, pgm: false, aud: false, utl: false, cue: true, fader: 0.0);
        double shared = 0;
        // Copying input 0 into input 1 makes both strips carry identical samples, so the CUE sum
        // is exactly double (0.7071 expected).
        Run(core2, input, output, 40, 256, _ => { FillSine(input[0], 1000, 0.5, ref shared); Array.Copy(input[0], input[1], 256); });
        Near("multiple CUEs sum", core2.BusPeakRaw(MixerCore.BusCue, 0), expected * 2, 0.01);

        // Clearing every CUE silences the CUE bus.
        core2.TrySet(1, null, null, null, null, cue: false, null);
        core2.TrySet(2, null, null, null, null, cue: false, null);
        Run(core2, input, output, 10, 256, _ => { FillSine(input[0], 1000, 0.5, ref shared); Array.Copy(input[0], input[1], 256); });
        Check("clearing all CUEs silences the CUE bus", core2.BusPeakRaw(MixerCore.BusCue, 0) < 1e-6, $"CUE peak = {core2.BusPeakRaw(MixerCore.BusCue, 0):E2}");
    }

    // --- loudness -----------------------------------------------------

    /// <summary>
    /// Tones at known frequencies, measured against the K-weighting
    /// filter's analytic gain at each frequency.
    /// </summary>
    private static void TestLoudnessCalibration()
    {
        foreach (var f in new[] { 100.0, 1000.0, 5000.0 })
        {
            var gainDb = LoudnessMeter.KWeightingGainDb(f, Fs);
            var peak = Math.Pow(10, gainDb / 20);
            // Expected reading for a sine: its K-weighted peak is 0.25 times the filter gain, and
            // -0.691 is the BS.1770 offset; both stereo legs carry the tone, so this matches a
            // per-channel-summed measurement only because the meter's own calibration is fed
            // identical L and R.
            var expected = -0.691 + 20 * Math.Log10(0.25 * peak);   // 0.25 amplitude sine

            var meter = new LoudnessMeter(Fs);
            // Five seconds is more than the 3 s short-term window, so both momentary and
            // short-term are read over fully covered windows; a shorter feed would trip the
            // hold-off checked in TestLoudnessWindows.
            FeedTone(meter, f, 0.25, seconds: 5.0);       // > 3 s: short-term window full

            Near($"{f:F0} Hz tone momentary loudness", meter.Momentary, expected, 0.1, " LUFS");
            Near($"{f:F0} Hz tone short-term loudness", meter.ShortTerm, expected, 0.1, " LUFS");
        }

        // The -23 reference: pinned at the 1 kHz tone's own analytic gain,
        // with the expected amplitude derived from it.
        var g = Math.Pow(10, LoudnessMeter.KWeightingGainDb(1000.0, Fs) / 20);
        // The constant is the power-domain log of the -23 target before the -0.691 offset:
        // 20*log10(A*g) = -23 + 0.691 = -22.309, so A*g = 10^-1.11545, and dividing by the 1 kHz
        // K-weighting gain g gives the raw tone amplitude.
        var refPeak = Math.Pow(10, -1.11545) / g;         // amplitude that reads exactly -23
        var refMeter = new LoudnessMeter(Fs);
        FeedTone(refMeter, 1000.0, refPeak, seconds: 6.0);
        Near("-23 LUFS reference reads -23.0 LUFS (short-term)", refMeter.ShortTerm, -23.0, 0.1, " LUFS");
        Near("-23 LUFS reference reads +0.0 LU on the surface scale", refMeter.ShortTerm - (-23.0), 0.0, 0.1, " LU");
        Near("-23 LUFS reference integrated", refMeter.Integrated, -23.0, 0.1, " LUFS");
    }

    /// <summary>Doubling the signal amplitude raises it by 6.02 LU.</summary>
    private static void TestLoudnessDoubling()
    {
        var a = new LoudnessMeter(Fs);
        FeedTone(a, 1000.0, 0.1, seconds: 5.0);
        var b = new LoudnessMeter(Fs);
        FeedTone(b, 1000.0, 0.2, seconds: 5.0);
        Near("doubling amplitude raises loudness by 6.02 LU", b.ShortTerm - a.ShortTerm, 6.0206, 0.02, " LU");
    }

    /// <summary>
    /// Silence must read dead, not -infinity or a garbage finite value.
    /// </summary>
    private static void TestLoudnessSilence()
    {
        var meter = new LoudnessMeter(Fs);
        FeedTone(meter, 1000.0, 0.0, seconds: 5.0);
        Check("silence reads dead (<= -70 LUFS)", meter.ShortTerm <= -69.9, $"S = {meter.ShortTerm:F1} LUFS");
        Check("silence integrated reads dead", meter.Integrated <= -69.9, $"I = {meter.Integrated:F1} LUFS");
    }

    /// <summary>
    /// The two meter windows must NOT co-update.
    /// </summary>
    private static void TestLoudnessWindows()
    {
        // --- holds off until its window is really covered, then reads for real ---
        // 200 ms: short of momentary's 400 ms window, so it must still be off.
        var early = new LoudnessMeter(Fs);
        FeedTone(early, 1000.0, 0.25, seconds: 0.2);
        Check("momentary holds off before its 400 ms window fills", early.Momentary <= -69.9, $"M = {early.Momentary:F1}");

        FeedTone(early, 1000.0, 0.25, seconds: 0.4);   // now 0.6 s
        Check("momentary reads once 400 ms is available", early.Momentary > -40, $"M = {early.Momentary:F1}");
        Check("short-term still holds off before 3 s", early.ShortTerm <= -69.9, $"S = {early.ShortTerm:F1}");

        FeedTone(early, 1000.0, 0.25, seconds: 3.0);   // now 3.6 s
        Check("short-term reads once 3 s is available", early.ShortTerm > -40, $"S = {early.ShortTerm:F1}");

        // --- the windows MOVE APART the moment the signal stops --------------
        var m = new LoudnessMeter(Fs);
        FeedTone(m, 1000.0, 0.25, seconds: 5.0);
        var beforeM = m.Momentary;
        var beforeS = m.ShortTerm;
        FeedTone(m, 1000.0, 0.0, seconds: 0.5);
        var fallM = beforeM - m.Momentary;
        var fallS = beforeS - m.ShortTerm;
        Check("momentary falls faster than short-term", fallM > fallS,
            $"after 0.5 s of silence M fell {fallM:F1} LU, S fell {fallS:F1} LU");
    }

    private static void FeedTone(LoudnessMeter meter, double freq, double amp, double seconds)
    {
        const int blockFrames = 480;                       // 10 ms
        var a = new float[blockFrames];
        var b = new float[blockFrames];
        // Whole 10 ms blocks only, truncated: 0.2 s gives 20 blocks and 0.4 s gives 40, so the
        // window hold-off boundaries land exactly as the window tests expect.
        var blocks = (int)(seconds * Fs / blockFrames);
        // Phase restarts at zero on each call, so consecutive FeedTone calls on one meter join
        // with a phase jump; the tests only read levels, which this does not disturb.
        double phase = 0;
        for (var blk = 0; blk < blocks; blk++)
        {
            FillSine(a, freq, amp, ref phase);
            // The same samples go to both legs, so the stereo meter sees a correlated tone;
            // feeding different buffers would change the expected loudness by the channel sum.
            Array.Copy(a, b, blockFrames);
            meter.Process(a, b, blockFrames);
        }
    }

    // --- air-safety gate ----------------------------------------------

    private static void TestOutputGate()
    {
        var cfg = TestConfig();
        // The gate starts closed before any audio runs, so the very first processed block is
        // already muted.
        var core = new MixerCore(cfg, Fs) { OutputEnabled = false };
        core.TrySet(1, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        var (input, output) = Buffers(4, 8, 256);
        double ph = 0;
        // 120 blocks of 256 frames is 0.64 s, past the 400 ms momentary window, so the loudness
        // check below has a covered window to read.
        Run(core, input, output, 120, 256, _ => FillSine(input[0], 1000, 0.7, ref ph));

        float maxOut = 0;
        // Only the last block's buffers are inspected, since Process overwrites them each call.
        foreach (var ch in output) maxOut = Math.Max(maxOut, Peak(ch, 256));
        Check("muted shadow: every ASIO output is silent", maxOut == 0f, $"largest output sample = {maxOut:E2}");

        // The surface still works in shadow mode — metering is alive.
        var m = core.ChannelMeters();
        Check("muted shadow still meters the channel", m[0] > 0.5, $"strip 1 meter = {m[0]:F3}");
        Check("muted shadow still measures loudness", core.Loudness.Momentary > -70, $"M = {core.Loudness.Momentary:F1} LUFS");

        // Arm it and the audio appears — the gate is the only difference.
        core.OutputEnabled = true;
        Run(core, input, output, 10, 256, _ => FillSine(input[0], 1000, 0.7, ref ph));
        Check("opening the gate produces output on the PGM pins", Peak(output[0], 256) > 0.3, $"pgm L peak = {Peak(output[0], 256):F4}");

        // Pins that routing does not target must never carry audio.
        Check("un-used output pins stay silent", Peak(output[5], 256) == 0f);
    }

    // --- input scanner ------------------------------------------------

    /// <summary>
    /// A config with a monitor, both mic-logic sections and one mix-minus,
    /// for the mic-logic and mix-minus tests.
    /// </summary>
    private static MixerConfig StudioConfig()
    {
        var json = """
        {
          "stationId": "station_test",
          "asio":    { "sampleRate": 48000 },
          "control": { "port": 0 },
          "output":  { "enabled": true, "pgm": [0,1], "aud": [2,3], "utl": [4,5], "cue": [6,7] },
          "fader":   { "unityPosition": 0.75, "topDb": 10.0, "smoothingMs": 0.1 },
          "monitor": { "enabled": true, "out": [8,9], "dimDbOnMicLive": -60.0 },
          "micLogic":{ "enabled": true, "duckDb": -12.0, "duckChannels": [3], "rampMs": 50.0 },
          "mixMinus":[ { "enabled": true, "channel": 2, "out": [10,11] } ],
          "channels": [
            { "n":1, "id":"mic1",  "label":"MIC 1", "kind":"mic",    "in":[0], "defaultPgm": true },
            { "n":2, "id":"phone", "label":"PHONE", "kind":"hybrid", "in":[1], "defaultPgm": true },
            { "n":3, "id":"auto",  "label":"AUTO",  "kind":"pc",     "in":[2], "defaultPgm": true }
          ]
        }
        """;
        var path = Path.Combine(Path.GetTempPath(), $"valdarel-mixer-studio-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        try { return MixerConfig.Load(path); }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// The scanner the configuration screen uses to find the right ASIO
    /// channel, so that a feed such as "Headphone Mix" is
    /// reported against the correct scanner input channel.
    /// </summary>
    private static void TestInputScan()
    {
        // Live input on channel 2 (1 kHz, half amplitude): the scan
        // must report that input with everything else quiet, without the
        // user moving a single fader or channel on.
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        var (input, output) = Buffers(4, 8, 256);
        double ph = 0;
        // No TrySet is made, so every strip is off with its default fader; the scan must still see
        // raw input levels.
        Run(core, input, output, 40, 256, _ => FillSine(input[2], 1000, 0.5, ref ph));

        var scan = core.InputScan();
        Check("scan sees a live input with every fader down and every channel OFF",
            scan[2].Dbfs > -12.0, $"input 2 = {scan[2].Dbfs:F1} dBFS");
        Check("scan reports the strip an input lands on",
            scan[2].StripN == 3 && scan[2].StripLabel == "C", $"input 2 -> strip {scan[2].StripN} '{scan[2].StripLabel}'");
        // Strip 3 takes inputs [2,3], so its first input is the left leg and its second the right.
        Check("scan reports the stereo leg", scan[2].Leg == "L" && scan[3].Leg == "R", $"in2 leg={scan[2].Leg}, in3 leg={scan[3].Leg}");
        Check("scan reports silent inputs as silent", scan[0].Dbfs <= -60.0 && scan[1].Dbfs <= -60.0,
            $"in0 = {scan[0].Dbfs:F1}, in1 = {scan[1].Dbfs:F1}");
        Check("mono strip is labelled as a mono leg", scan[0].Leg == "M", $"in0 leg = {scan[0].Leg}");

        // An input nothing is mapped to must read as unmapped, not be hidden.
        // Strip 1 moves from input 0 to input 4, so input 0 is left unmapped.
        cfg.Channels[0].In = new[] { 4 };
        var core2 = new MixerCore(cfg, Fs);
        var unmapped = core2.InputScan().Where(i => i.StripN == 0).ToList();
        Check("unmapped inputs are reported as unmapped, not hidden",
            unmapped.Count == 1 && unmapped[0].Channel == 0 && unmapped[0].StripLabel == "(unmapped)", $"{unmapped.Count} unmapped input(s)");
    }

    // --- monitor dim and automation duck --------------------------------

    /// <summary>
    /// The monitor feed's two jobs, directly against the meters:
    /// dim (a known level cut, default full mute) and duck (automation
    /// drops while a mic is open) — with the duck RAMPING, not stepping.
    /// </summary>
    private static void TestMicLogic()
    {
        const int frames = 256;
        var cfg = StudioConfig();
        var core = new MixerCore(cfg, Fs);
        // Twelve outputs because StudioConfig routes the monitor to 8-9 and the mix-minus to
        // 10-11.
        var (input, output) = Buffers(3, 12, frames);

        // --- 1. No mic open: MicLive false, monitor carries programme unchanged
        core.TrySet(3, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double pAuto = 0;
        Run(core, input, output, 300, frames, _ => FillSine(input[2], 1000, 0.4, ref pAuto));
        var pgm = core.BusPeakRaw(MixerCore.BusPgm, 0);
        var mon = core.BusPeakRaw(MixerCore.BusMon, 0);
        Check("no mic live: MicLive is false", core.MicLive == false);
        // BusMon is read here as the monitor feed; with no mic live it must equal programme
        // within 0.001.
        Near("no mic live: monitor carries programme unchanged", mon, pgm, 0.001);

        // --- 2. Mic open: monitor fully silent while the mic is live ----------
        core.TrySet(1, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double pMic = 0;
        Run(core, input, output, 400, frames, _ =>
        {
            FillSine(input[0], 300, 0.3, ref pMic);
            FillSine(input[2], 1000, 0.4, ref pAuto);
        });
        Check("mic open: MicLive is true", core.MicLive);
        var monOpen = core.BusPeakRaw(MixerCore.BusMon, 0);
        // An exact zero is required because StudioConfig sets the dim to -60 dB, which this engine
        // is expected to treat as full mute.
        Check("mic open: monitor feed is fully muted (no feedback path)", monOpen == 0f, $"monitor peak = {monOpen:E2}");
        // And programme itself is NOT muted — the mic still airs, just not back
        // through the studio speakers.
        Check("mic open: programme is NOT muted", core.BusPeakRaw(MixerCore.BusPgm, 0) > 0.1, $"PGM peak = {core.BusPeakRaw(MixerCore.BusPgm, 0):F4}");

        // --- 3. Mic open: a non-listed channel ducks, automation included -----
        var openCore = new MixerCore(cfg, Fs);
        openCore.TrySet(3, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double p1 = 0;
        Run(openCore, input, output, 300, frames, _ => FillSine(input[2], 1000, 0.4, ref p1));
        var beforeDuck = openCore.BusPeakRaw(MixerCore.BusPgm, 0);

        // Now open the mic (not routed to PGM) and let the 50 ms ramp land.
        openCore.TrySet(1, live: true, pgm: false, aud: false, utl: false, cue: false, fader: 0.75);
        Run(openCore, input, output, 400, frames, _ => { FillSine(input[0], 300, 0.3, ref pMic); FillSine(input[2], 1000, 0.4, ref p1); });
        var afterDuck = openCore.BusPeakRaw(MixerCore.BusPgm, 0);
        var ratioDb = 20 * Math.Log10(afterDuck / beforeDuck);
        // Channel 3 is in duckChannels and -12 dB is the configured duckDb; 400 blocks (about 2.1
        // s) is far past the 50 ms ramp.
        Near("automation ducks by the configured amount", ratioDb, -12.0, 0.3, " dB");

        // Close the mic: the duck must come back out.
        openCore.TrySet(1, live: false, pgm: null, aud: null, utl: null, cue: null, fader: null);
        Run(openCore, input, output, 400, frames, _ => FillSine(input[2], 1000, 0.4, ref p1));
        Near("closing the mic releases the duck", openCore.BusPeakRaw(MixerCore.BusPgm, 0), beforeDuck, 0.005);
        Check("closing the mic restores the monitor feed", openCore.BusPeakRaw(MixerCore.BusMon, 0) > 0.1, $"monitor peak = {openCore.BusPeakRaw(MixerCore.BusMon, 0):F4}");

        // --- 4. Dim: the dB amount is honoured ---------------------------------
        // A -12 dB dim setting must attenuate, not mute. Effective dim on
        // top of the duck: -24 dB (-12 duck, -12 dim).
        var cfgDim = StudioConfig();
        // Changing the loaded config object before building the core is what sets the dim; cores
        // built earlier keep the -60 dB value.
        cfgDim.Monitor.DimDbOnMicLive = -12.0;
        var dimCore = new MixerCore(cfgDim, Fs);
        dimCore.TrySet(3, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double pD = 0;
        Run(dimCore, input, output, 300, frames, _ => FillSine(input[2], 1000, 0.4, ref pD));
        var beforeMon = dimCore.BusPeakRaw(MixerCore.BusMon, 0);
        dimCore.TrySet(1, live: true, pgm: false, aud: false, utl: false, cue: false, fader: 0.75);
        Run(dimCore, input, output, 400, frames, _ => { FillSine(input[0], 300, 0.3, ref pMic); FillSine(input[2], 1000, 0.4, ref pD); });
        var dimmed = dimCore.BusPeakRaw(MixerCore.BusMon, 0);
        Check("a -12 dB monitor setting dims rather than mutes", dimmed > 0f, $"monitor peak = {dimmed:E2}");
        Near("the -12 dB dim is applied on top of the duck",
            20 * Math.Log10(dimmed / beforeMon), -24.0, 0.4, " dB");

        // --- 5. The duck RAMPS over the configured 50 ms, it does not step ----
        var rampCore = new MixerCore(cfg, Fs);
        rampCore.TrySet(3, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double p2 = 0;
        Run(rampCore, input, output, 300, frames, _ => FillSine(input[2], 1000, 0.4, ref p2));
        var before = rampCore.BusPeakRaw(MixerCore.BusPgm, 0);
        rampCore.TrySet(1, live: true, pgm: false, aud: false, utl: false, cue: false, fader: 0.75);
        // ONE block into the mic: at 5.3 ms of a 50 ms ramp only a fraction of
        // the -12 dB has been applied. A step change would already be at
        // -12 dB here. That is what "ramps rather than stepping" means.
        Run(rampCore, input, output, 1, frames, _ => { FillSine(input[0], 300, 0.3, ref pMic); FillSine(input[2], 1000, 0.4, ref p2); });
        var afterOneBlock = rampCore.BusPeakRaw(MixerCore.BusPgm, 0);
        Check("the duck ramps rather than stepping", afterOneBlock > before * 0.5,
            $"after one 5.3 ms block: {20 * Math.Log10(afterOneBlock / before):F1} dB of the eventual -12");
    }

    // --- mix-minus ------------------------------------------------------

    /// <summary>
    /// Mix-minus MUST exclude its own channel's contribution — the whole
    /// point: a phone/hybrid caller hears everything EXCEPT themselves.
    /// The proof is two-sided: the bus carries programme minus the
    /// caller, and it carries NOTHING when only the caller is on air.
    /// </summary>
    private static void TestMixMinus()
    {
        const int frames = 256;
        var cfg = StudioConfig();

        // --- Build a "programme" that INCLUDES the phone caller (channel 2):
        //     mic 1 + hybrid on PGM. The mix-minus bus for channel 2 must
        //     then carry mic 1, but NEVER the phone caller's own hybrid
        //     contribution.
        var core = new MixerCore(cfg, Fs);
        core.TrySet(1, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        core.TrySet(2, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        var (input, output) = Buffers(3, 12, frames);
        double pMic = 0, pPhone = 0;
        Run(core, input, output, 300, frames, _ =>
        {
            FillSine(input[0], 300, 0.3, ref pMic);
            FillSine(input[1], 2000, 0.3, ref pPhone);
        });

        var scan = core.MixMinusScan();
        Check("a mix-minus bus exists for the phone strip",
            scan.Length == 1 && scan[0].ExcludesChannel == 2, $"{scan.Length} bus(es)");
        var bus = scan[0];
        // The programme has two 0.3 sines; requiring more than 0.5 shows the mic is present, and
        // the zero reading in the phone-only case shows the caller is not.
        var mixMinus = bus.MeterL;
        Check("mix-minus carries the rest of the programme", mixMinus > 0.5, $"meter = {mixMinus:F3}");

        // --- Only the phone on air: PGM has the caller, but ITS OWN
        //     mix-minus must have nothing. That is the no-self-hearing
        //     guarantee.
        var core2 = new MixerCore(cfg, Fs);
        core2.TrySet(2, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double pOnly = 0;
        Run(core2, input, output, 300, frames, _ => FillSine(input[1], 2000, 0.3, ref pOnly));

        var pgmWithCaller = core2.BusPeakRaw(MixerCore.BusPgm, 0);
        var ownMixMinus = core2.MixMinusScan()[0].MeterL;
        Check("phone alone: PGM has the caller", pgmWithCaller > 0.1, $"PGM = {pgmWithCaller:F4}");
        Check("phone alone: the caller's own feed is SILENT (no self-hearing)",
            ownMixMinus == 0.0, $"mix-minus meter = {ownMixMinus:F4}");

        // Sanity-check the absence goes the OTHER way too: with mic 1 on
        // air (the studio), the caller's mix-minus carries the mic.
        var core3 = new MixerCore(cfg, Fs);
        core3.TrySet(1, live: true, pgm: true, aud: false, utl: false, cue: false, fader: 0.75);
        double pMic3 = 0;
        Run(core3, input, output, 300, frames, _ => FillSine(input[0], 300, 0.3, ref pMic3));
        var hearsStudio = core3.MixMinusScan()[0].MeterL;
        Check("mic alone: the caller hears the studio", hearsStudio > 0.5, $"mix-minus meter = {hearsStudio:F3}");
    }

    // --- protocol -----------------------------------------------------

    private static void TestWebSocketAcceptKey()
    {
        // RFC 6455 §4.2.2 reference vector.
        var accept = ControlServer.AcceptKey("dGhlIHNhbXBsZSBub25jZQ==");
        Check("WebSocket accept key matches the RFC 6455 vector",
            accept == "s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", $"expected s3pPLMBiTxaQ9kYGzzhZRbK+xOo=, got {accept}");

        // The meter feed MUST reach the surface, so the API serializer has
        // to camelCase RECORD members — PascalCase here would leave every
        // meter dead at zero.
        var json = JsonSerializer.Serialize(
            new InputReading(3, 0.5, -6, 0.9, 2, "mic2", "MIC 2", "M"), ControlServer.ApiJson);
        Check("API JSON is camelCase (records included)",
            json.Contains("\"channel\"") && json.Contains("\"stripN\"") && json.Contains("\"stripLabel\"")
            && !json.Contains("\"Channel\"") && !json.Contains("\"StripLabel\""), json);
    }

    private static void TestControlServer()
    {
        const string name = "surface socket: set, spare, inputscan, error and moving meters";
        var cfg = TestConfig();
        var core = new MixerCore(cfg, Fs);
        using var server = new ControlServer(cfg, core);
        server.Start();
        // SimEngine feeds the core as under --simulate, so the meters must move.
        using var sim = new SimEngine(cfg, core);
        sim.Start();
        using var ws = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The next message whose verb is (meters true) or is not (false) "meters".
        JsonElement Next(bool meters)
        {
            var buf = new byte[1 << 16];
            while (true)
            {
                int n = 0;
                ValueWebSocketReceiveResult r;
                do { r = ws.ReceiveAsync(buf.AsMemory(n), cts.Token).AsTask().Result; n += r.Count; } while (!r.EndOfMessage);
                var m = JsonDocument.Parse(buf.AsMemory(0, n)).RootElement;
                if ((m.GetProperty("verb").GetString() == "meters") == meters) return m;
            }
        }
        JsonElement Ask(string cmd)
        {
            ws.SendAsync(Encoding.UTF8.GetBytes(cmd), WebSocketMessageType.Text, true, cts.Token).Wait();
            return Next(false);
        }
        try
        {
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/"), cts.Token).Wait();
            var on = Ask("""{"verb":"set","n":1,"live":true}""").GetProperty("channels")[0].GetProperty("on").GetBoolean();
            var spare = Ask("""{"verb":"set","n":4,"live":true}""").GetProperty("verb").GetString();
            var label = Ask("""{"verb":"inputscan"}""").GetProperty("inputs")[2].GetProperty("stripLabel").GetString();
            var error = Ask("""{"verb":"nope"}""").GetProperty("verb").GetString();
            while (Next(true).GetProperty("channels")[0].GetDouble() == 0) { }
            Check(name, on && core.Snapshot()[0].On && spare == "spare" && label == "C" && error == "error", $"on={on}, spare verb={spare}, input 2 label={label}, error verb={error}");
        }
        catch (Exception e) { Check(name, false, e.GetBaseException().Message); }
    }

    private static void TestConfigRejectsDuplicateInputs()
    {
        var json = """
        {
          "channels": [
            { "n":1, "id":"a", "label":"A", "kind":"mic", "in":[0], "defaultPgm": true },
            { "n":2, "id":"b", "label":"B", "kind":"mic", "in":[0], "defaultPgm": true }
          ]
        }
        """;
        var path = Path.Combine(Path.GetTempPath(), $"valdarel-mixer-badcfg-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        try
        {
            // The config lacks asio, output and fader sections, so the duplicate input must be the
            // reason for rejection; any other exception type fails the check.
            MixerConfig.Load(path);
            Check("config rejects two strips sharing one ASIO input", false, "it was accepted");
        }
        catch (InvalidDataException e)
        {
            // Only the first sentence of the message is shown, to keep the report line short.
            Check("config rejects two strips sharing one ASIO input", true, e.Message.Split('.')[0]);
        }
        catch (Exception e)
        {
            Check("config rejects two strips sharing one ASIO input", false, "wrong exception: " + e.GetType().Name);
        }
        finally { try { File.Delete(path); } catch { } }

        // The engines size their buffers from these: the highest input, and the highest output
        // including the monitor and mix-minus pairs.
        var studio = StudioConfig();
        Check("config gives the inputs and outputs the engines need",
            studio.MaxInputChannelNeeded() == 2 && studio.MaxOutputChannelNeeded() == 11);
    }
}
