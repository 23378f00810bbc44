using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ValdaRel.Mixer;

// IpMixer — channel strips, 5-bus summing + metering (schema v2).
//
// Signal path per strip: In[0] and In[1] (In[0] again when there is no second input) → × smoothed
// fader gain × the channel's smoothed duck multiplier × mono fold (−3 dB when the strip has a
// single input). The per-block peak of the raw inputs is taken pre-fader, pre-mute, so meters
// show the feed even on OFF strips. ON strips sum into PGM/AUD/UTL according to their flags; CUE
// takes the raw feed pre-fader, pre-duck and independent of ON. Each mix-minus bus receives the
// PGM contribution of every channel except the one it excludes. MON = the PGM bus, dimmed while
// a MIC strip is live.
//
// Mic logic: when enabled and any MIC strip is ON, the configured duck channels ramp toward
// 10^(DuckDb/20) (one-pole at RampMs); otherwise they ramp back toward 1.0. CUE is never ducked.
//
// Threading: the render thread (Process) does all bus math and meter updates; API threads only
// set flags via TrySet and read snapshots/scans.
public sealed class MixerCore
{
    /// <summary>
    /// Bus indices into _busL/_busR; _busPeak and _busMeter use bus*2 + leg.
    /// </summary>
    public const int BusPgm = 0;
    public const int BusAud = 1;
    public const int BusUtl = 2;
    public const int BusCue = 3;
    public const int BusMon = 4;
    public const int BusCount = 5;

    private readonly MixerConfig _cfg;
    private readonly int _sampleRate;

    private readonly Strip[] _strips;

    public int ChannelCount => _strips.Length;

    private sealed class Strip
    {
        public int N;
        public string Id;
        public string Label;
        public bool Spare;
        public bool IsMic;
        public bool Ducked;
        public int[] In = Array.Empty<int>();
        public volatile bool On;
        public volatile bool Pgm;
        public volatile bool Aud;
        public volatile bool Utl;
        public volatile bool Cue;
        public float SmoothedGain;
        /// <summary>
        /// Starts open at 1, so nothing is ducked until the first block ramps it.
        /// </summary>
        public float SmoothedDuck = 1f;
        /// <summary>
        /// Every strip starts at position 0.75; gain comes from FaderLaw.ToLinear.
        /// </summary>
        private float _gainPos = 0.75f;
        public float GainPos
        {
            get => Volatile.Read(ref _gainPos);
            set => Volatile.Write(ref _gainPos, value);
        }
    }

    // A "mix-minus" bus: the PGM contribution of every channel except the one named in
    // ExcludeN. Scratch sized like the main bus buffers (EnsureScratch reallocates on growth);
    // accumulated alongside the buses in Process, then written out. No per-packet allocation.
    private sealed class MixMinusBus
    {
        /// <summary>
        /// Compared with Strip.N, the configured channel number, not the array index.
        /// </summary>
        public int ExcludeN;
        public int[] Out;   // output pair
        public float[] L = Array.Empty<float>();
        public float[] R = Array.Empty<float>();
        // per-block peaks, raw linear.
        public float PeakL;
        public float PeakR;
    }

    private readonly MixMinusBus[] _mixMinus;

    private int _scratchFrames;

    // Per-channel meter state:
    //   _chPeak[ch]  — this block's pre-fader, pre-mute peak for strip ch, raw linear;
    //   _chMeter[ch] — the released channel level read by ChannelMeters;
    //   _inPeak / _inMeter — level per RAW input channel for the `inputscan` API.
    private readonly float[] _chPeak;
    private readonly float[] _chMeter;
    private readonly float[] _inPeak;        // RAW-input peaks of the current block
    private readonly int _inputCount;
    private readonly float[] _inMeter;       // RAW input channel released levels (`inputscan` API)

    private readonly float _releasePerSample;

    // Realtime K-weighted LUFS meter — observes the assembled PGM bus
    // buffer. Advisory: read-only consumer of the buffer, no effect on the mix.
    private readonly LoudnessMeter _loudness;
    public LoudnessMeter Loudness => _loudness;

    // Bus set = 5 buses (pgm / aud / utl / cue / mon), one scratch per bus, each sized to the
    // steady-state frame count. CUE = raw pre-fader audition feed; MON = the PGM bus at the
    // monitor's dim gain while a MIC strip is live.
    public volatile bool OutputEnabled;   // schema v2 mixer.json output.enabled
    public volatile bool MicLive;

    private float[][] _busL = new float[BusCount][];
    private float[][] _busR = new float[BusCount][];
    private readonly float[] _busPeak = new float[BusCount * 2]; // [bus*2 + legIndex], raw linear (dashboard)
    private readonly float[] _busMeter = new float[BusCount * 2]; // released levels for 20 Hz bars

    public MixerCore(MixerConfig cfg, int sampleRate)
    {
        _cfg = cfg;
        _sampleRate = sampleRate;
        // DuckChannels holds channel numbers; a missing MicLogic leaves no strip ducked.
        var duck = new HashSet<int>(cfg.MicLogic?.DuckChannels ?? Array.Empty<int>());
        _strips = cfg.Channels.Select(c =>
        {
            var s = new Strip
            {
                N = c.N, Id = c.Id, Label = c.Label,
                Spare = string.Equals(c.Kind, "spare", StringComparison.OrdinalIgnoreCase) || c.Id == null,
                IsMic = string.Equals(c.Kind, "mic", StringComparison.OrdinalIgnoreCase),
                Ducked = duck.Contains(c.N),
                In = c.In ?? Array.Empty<int>(),
                On = false,                 // all-off at construction
                Pgm = c.DefaultPgm,         // volatile fields: initialised once here, runtime-writable after
            };
            // SmoothedGain starts at its target, so the first block has no fade-in from silence.
            s.SmoothedGain = (float)FaderLaw.ToLinear(s.GainPos, cfg.Fader); // no ramp on structure build
            return s;
        }).OrderBy(s => s.N).ToArray();
        _mixMinus = (cfg.MixMinus ?? new List<MixerConfig.MixMinusConfig>())
            .Where(m => m.Enabled)
            .Select(m => new MixMinusBus { ExcludeN = m.Channel, Out = m.Out ?? Array.Empty<int>() })
            .ToArray();

        // Per-channel meters first, then the RAW input meters.
        _chPeak = new float[_strips.Length];
        _chMeter = new float[_strips.Length];
        int maxIn = cfg.MaxInputChannelNeeded();
        // One slot per input index up to the highest one mapped.
        _inputCount = Math.Max(maxIn + 1, 0);
        _inPeak = new float[_inputCount];
        _inMeter = new float[_inputCount];

        // Pre-sized so a common block size causes no allocation on the render thread.
        EnsureScratch(frames: 1024); // pre-grow; Process grows further if needed (first packet often larger)
        // Per-sample factor: 10^(−1.3/fs) compounded over fs samples gives 10^−1.3, which is −26
        // dB per second.
        _releasePerSample = (float)Math.Pow(10.0, -1.3 / sampleRate); // −26 dB per second
        _loudness = new LoudnessMeter(sampleRate);
        OutputEnabled = cfg.Output.Enabled;
    }

    private void EnsureScratch(int frames)
    {
        if (_scratchFrames >= frames) return;
        // Reallocation drops the old contents, which is harmless because Process clears every
        // scratch before using it.
        for (int b = 0; b < BusCount; b++) { _busL[b] = new float[frames]; _busR[b] = new float[frames]; }
        foreach (var m in _mixMinus) { m.L = new float[frames]; m.R = new float[frames]; }
        _scratchFrames = frames;
    }

    // Process one block: clear the buses and outputs, sum the strips into the buses, derive MON,
    // measure, and — while output is enabled — copy every mapped bus to its output pair.
    // `input` holds one float[] per physical input channel; a strip whose In[0] is missing is
    // skipped, a missing In[1] falls back to In[0].
    //
    // Duck gain = per-channel smoothed multiplier. A channel is duck-eligible iff its N is in
    // cfg.MicLogic.DuckChannels. When logic is enabled and any MIC strip is ON, every eligible
    // channel ramps toward 10^(DuckDb/20); otherwise toward 1.0. Per-channel ramp:
    // duckGain_ch = target + (duckGain_ch − target) × a_logic with
    // a_logic = exp(−1 / (sampleRate × RampMs/1000)).
    public void Process(float[][] input, float[][] output, int frames)
    {
        EnsureScratch(frames);
        for (int b = 0; b < BusCount; b++)
        {
            Array.Clear(_busL[b], 0, frames);
            Array.Clear(_busR[b], 0, frames);
        }
        foreach (var m in _mixMinus) { Array.Clear(m.L, 0, frames); Array.Clear(m.R, 0, frames); }
        // Cleared first so that unmapped pairs and the whole output stay silent while output is
        // disabled.
        for (int i = 0; i < output.Length; i++) Array.Clear(output[i], 0, frames);
        Array.Clear(_chPeak, 0, _chPeak.Length);
        Array.Clear(_inPeak, 0, _inPeak.Length);

        // One-pole smoothing alpha for the fader gain.
        var fader = _cfg.Fader;
        double smoothingMs = Math.Max(0.1, fader.SmoothingMs);
        // Per-sample one-pole coefficient: at 48 kHz and 10 ms, alpha = exp(−1/480) ≈ 0.998. The
        // 0.1 ms floor keeps the exponent finite.
        float alpha = (float)Math.Exp(-1.0 / (_sampleRate * smoothingMs / 1000.0));

        // Per-input-channel raw peaks for the `inputscan` API.
        {
            // Input columns beyond the mapped range are not metered, and input indices past the
            // array are skipped.
            int meteredInputs = Math.Min(_inputCount, input.Length);
            for (int s = 0; s < meteredInputs; s++)
            {
                var col = input[s];
                if (col is null) continue;
                float peak = 0f;
                for (int n = 0; n < frames; n++) { float a = Math.Abs(col[n]); if (a > peak) peak = a; }
                _inPeak[s] = peak;
            }
        }

        // Per-channel ducking. Any MIC strip currently On makes the mic domain live; eligible
        // channels ramp toward the duck target and back over RampMs.
        bool micLive = false;
        foreach (var s in _strips)
            if (s.IsMic && s.On)
            { micLive = true; break; }
        // Published for readers; the local copy keeps the value fixed for this whole block.
        MicLive = micLive;

        float duckTargetLin = 1.0f;
        bool logicEnabled = _cfg.MicLogic?.Enabled ?? false;
        if (logicEnabled && micLive)
        {
            // DuckDb −12 gives a target of about 0.251.
            duckTargetLin = (float)Math.Pow(10.0, _cfg.MicLogic.DuckDb / 20.0);
        }

        // Single ramp constant for both directions: attack to the full depth and release back to
        // open run at the same rate.
        double rampMs = Math.Max(1.0, _cfg.MicLogic?.RampMs ?? 120.0);
        // Applies both while ducking and while releasing; the 1 ms floor keeps the exponent
        // finite.
        float duckAlpha = (float)Math.Exp(-1.0 / (_sampleRate * rampMs / 1000.0));

        for (int s = 0; s < _strips.Length; s++)
        {
            var strip = _strips[s];
            if (strip.In.Length == 0) continue; // spare, or no inputs mapped
            // An input index past the array skips the strip. A negative index is not checked and
            // would throw.
            float[] ch0 = strip.In[0] < input.Length ? input[strip.In[0]] : null;
            if (ch0 is null) continue;
            float[] ch1 = strip.In.Length > 1 && strip.In[1] < input.Length ? input[strip.In[1]] : ch0;

            float targetLin = (float)FaderLaw.ToLinear(strip.GainPos, fader);
            bool isOn = strip.On;
            bool toPgm = isOn && strip.Pgm;
            bool toAud = isOn && strip.Aud;
            bool toUtl = isOn && strip.Utl;
            bool toCue = strip.Cue; // independent of ON — a muted strip may still be cued
            // Mono feeds both legs with the same signal; 0.7071 (−3 dB) keeps the summed power
            // equal to a single leg.
            float monoFoldCoeff = strip.In.Length == 1 ? 0.70710677f : 1.0f;

            float smoothedGain = strip.SmoothedGain;
            float smoothedDuck = strip.SmoothedDuck;
            float duckTargetForChannel = strip.Ducked ? duckTargetLin : 1.0f;

            // Per-channel peak from the input channels, pre-fader pre-mute and independent
            // of the On flag, so the feed level shows even on OFF strips.
            float framePeak = 0f;

            var pgmL = _busL[BusPgm]; var pgmR = _busR[BusPgm];
            var audL = _busL[BusAud]; var audR = _busR[BusAud];
            var utlL = _busL[BusUtl]; var utlR = _busR[BusUtl];
            var cueL = _busL[BusCue]; var cueR = _busR[BusCue];

            for (int n = 0; n < frames; n++)
            {
                smoothedGain = targetLin + (smoothedGain - targetLin) * alpha;
                // Ramps per sample, so MIC ON/OFF changes glide and never step.
                smoothedDuck = duckTargetForChannel + (smoothedDuck - duckTargetForChannel) * duckAlpha;

                float l = ch0[n];
                float r = ch1[n];
                float fa = Math.Abs(l); if (fa > framePeak) framePeak = fa;
                float fb = Math.Abs(r); if (fb > framePeak) framePeak = fb;

                float outL = l * smoothedGain * smoothedDuck * monoFoldCoeff;
                float outR = r * smoothedGain * smoothedDuck * monoFoldCoeff;

                if (toPgm) { pgmL[n] += outL; pgmR[n] += outR; }
                if (toAud) { audL[n] += outL; audR[n] += outR; }
                if (toUtl) { utlL[n] += outL; utlR[n] += outR; }
                // CUE keeps the mono fold but no gain or duck.
                if (toCue) { cueL[n] += l * monoFoldCoeff; cueR[n] += r * monoFoldCoeff; } // pre-gain, pre-duck, pre-mute — the off-air pre-fader/pre-mute audition source
            }

            // Mix-minus accumulation: a channel routed to PGM feeds every mix-minus bus except
            // the one that excludes it, with the same gain and duck ramp as its PGM contribution.
            if (toPgm)
            {
                foreach (var m in _mixMinus)
                {
                    if (m.ExcludeN == strip.N) continue;  // the bus's own excluded channel
                    // Starts from the saved state, not the updated local, so each mix-minus bus
                    // rebuilds the same per-sample ramp that PGM received.
                    float gp = strip.SmoothedGain;
                    float sd = strip.SmoothedDuck;
                    for (int n = 0; n < frames; n++)
                    {
                        gp = targetLin + (gp - targetLin) * alpha;
                        sd = duckTargetForChannel + (sd - duckTargetForChannel) * duckAlpha;
                        m.L[n] += ch0[n] * gp * sd * monoFoldCoeff;
                        m.R[n] += ch1[n] * gp * sd * monoFoldCoeff;
                    }
                }
            }

            // Written back only after the mix-minus loops, which need the block-start values.
            strip.SmoothedGain = smoothedGain;
            strip.SmoothedDuck = smoothedDuck;
            _chPeak[s] = framePeak;
        }

        // MON = the PGM bus scaled by the monitor gain (DimDbOnMicLive while any MIC channel is
        // On, otherwise unity). Computed after the strips and before peak aggregation, so the
        // meters reflect exactly this block's monitor content.
        if (_cfg.Monitor?.Enabled ?? false)
        {
            float mg = 1.0f;
            if (micLive)
                // dimDbOnMicLive <= −60 ⇒ full mute (0.0f).
                mg = _cfg.Monitor.DimDbOnMicLive <= -60.0 ? 0.0f : (float)Math.Pow(10.0, _cfg.Monitor.DimDbOnMicLive / 20.0);
            var mL = _busL[BusMon]; var mR = _busR[BusMon];
            var pL = _busL[BusPgm]; var pR = _busR[BusPgm];
            for (int n = 0; n < frames; n++)
            {
                mL[n] = pL[n] * mg;
                mR[n] = pR[n] * mg;
            }
        }

        // Per-bus raw peaks of this block; UpdateMeters derives the released _busMeter levels.
        for (int b = 0; b < BusCount; b++) AccumulateBusPeak(b, frames);

        // Realtime LUFS observes the assembled PGM bus on the render thread. Advisory only —
        // nothing is written back.
        _loudness.Process(_busL[BusPgm], _busR[BusPgm], frames);

        // Buses and meters are computed even while output.enabled is false; only the copy to
        // the output pairs depends on it.
        if (OutputEnabled)
        {
            WriteBus(output, _cfg.Output.Pgm, _busL[BusPgm], _busR[BusPgm], frames);
            WriteBus(output, _cfg.Output.Aud, _busL[BusAud], _busR[BusAud], frames);
            WriteBus(output, _cfg.Output.Utl, _busL[BusUtl], _busR[BusUtl], frames);
            WriteBus(output, _cfg.Output.Cue, _busL[BusCue], _busR[BusCue], frames);

            // The headphone/monitor pair.
            if (_cfg.Monitor?.Enabled ?? false)
            {
                WriteBus(output, _cfg.Monitor.Out, _busL[BusMon], _busR[BusMon], frames);
            }

            foreach (var m in _mixMinus)
                WriteBus(output, m.Out, m.L, m.R, frames);
        }

        UpdateMeters(frames);
    }

    // Realtime thread only, OutputEnabled only: copy one assembled bus into its output pair.
    // Indices outside `output` are skipped. No allocation.
    private static void WriteBus(float[][] output, int[] pair, float[] l, float[] r, int frames)
    {
        if (pair is null || pair.Length != 2) return; // field not mapped
        // The uint cast rejects negative indices and too-large ones with a single comparison.
        if ((uint)pair[0] < (uint)output.Length) Array.Copy(l, output[pair[0]], frames);
        if ((uint)pair[1] < (uint)output.Length) Array.Copy(r, output[pair[1]], frames);
    }

    private void AccumulateBusPeak(int bus, int frames)
    {
        float peakL = 0f, peakR = 0f;
        float[] L = _busL[bus], R = _busR[bus];
        for (int n = 0; n < frames; n++)
        {
            float a = Math.Abs(L[n]); if (a > peakL) peakL = a;
            float b = Math.Abs(R[n]); if (b > peakR) peakR = b;
        }
        _busPeak[bus * 2 + 0] = peakL;
        _busPeak[bus * 2 + 1] = peakR;
    }

    // One release step per Process block: a new peak above the held level replaces it,
    // otherwise the held level decays.
    private void UpdateMeters(int frames)
    {
        // Decay for the whole block: 10^(−1.3·frames/fs), about 0.9863 per 256 frames at 48 kHz.
        float releaseStep = (float)Math.Pow(_releasePerSample, frames);

        for (int ch = 0; ch < _chMeter.Length; ch++)
            _chMeter[ch] = _chPeak[ch] > _chMeter[ch] ? _chPeak[ch] : _chMeter[ch] * releaseStep;
        for (int b = 0; b < _busMeter.Length; b++)
            _busMeter[b] = _busPeak[b] > _busMeter[b] ? _busPeak[b] : _busMeter[b] * releaseStep;
        for (int c = 0; c < _inMeter.Length; c++)
            _inMeter[c] = _inPeak[c] > _inMeter[c] ? _inPeak[c] : _inMeter[c] * releaseStep;

        // Mix-minus output meters: the per-block peak of both legs of each bus, read by
        // MixMinusScan. No release step.
        for (int k = 0; k < _mixMinus.Length; k++)
        {
            var m = _mixMinus[k];
            float pkL = 0f, pkR = 0f;
            var L = m.L; var R = m.R;
            for (int n = 0; n < frames; n++)
            {
                float a = Math.Abs(L[n]); if (a > pkL) pkL = a;
                float b = Math.Abs(R[n]); if (b > pkR) pkR = b;
            }
            m.PeakL = pkL;
            m.PeakR = pkR;
        }
    }

    // ---------------------------------------------------------------------
    // API SURFACE (readers return snapshot arrays)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Per-RAW-input-channel snapshot for `inputscan`: released level, dB, meter position and
    /// the strip that maps the input (slot, id, label and L/R/M leg). Reads the last levels
    /// written by the render thread; at worst a level is one block stale.
    /// </summary>
    public InputReading[] InputScan()
    {
        var ownerOf = new Dictionary<int, Strip>();
        foreach (var s in _strips)
            foreach (var c in s.In) ownerOf[c] = s;   // last strip to map an input wins

        var raw = new InputReading[_inMeter.Length];
        for (int c = 0; c < _inMeter.Length; c++)
        {
            ownerOf.TryGetValue(c, out var owner);
            float peak = _inMeter[c];
            raw[c] = new InputReading(
                Channel: c,
                Peak: Math.Round(peak, 5),
                Dbfs: peak <= 1e-7f ? -99.0 : Math.Round(20.0 * Math.Log10(peak), 1),
                Meter: Math.Round(MeterPosition(peak), 3),
                StripN: owner?.N ?? 0,
                StripId: owner?.Id ?? "",
                StripLabel: owner?.Label ?? "(unmapped)",
                Leg: owner == null ? "" : owner.In.Length > 1 && owner.In[1] == c ? "R" : owner.In.Length > 1 ? "L" : "M");
        }
        return raw;
    }

    /// <summary>
    /// Per mix-minus-output-bus meter — one entry per MixMinus bus, in config order, with the
    /// MeterPosition of each leg's last block peak (0 at true silence).
    /// </summary>
    public MixMinusReading[] MixMinusScan() => _mixMinus.Select(m => new MixMinusReading(
        ExcludesChannel: m.ExcludeN,
        Out: m.Out,
        MeterL: Math.Round(MeterPosition(m.PeakL), 3),
        MeterR: Math.Round(MeterPosition(m.PeakR), 3))).ToArray();

    /// <summary>
    /// Mutate one strip's operational fields in place. Every write is a simple member store,
    /// so no locks are taken. Spare strips (no id, or kind "spare") and unknown channel numbers
    /// are refused.
    /// </summary>
    public bool TrySet(int n, bool? live, bool? pgm, bool? aud, bool? utl, bool? cue, double? fader)
    {
        var s = _strips.FirstOrDefault(x => x.N == n);
        if (s is null || s.Spare) return false; // spare / unwired = read-only (verb: "spare")
        // Fields are only changed when a value is given; a null argument leaves the field as it
        // was.
        if (live is { } v) s.On = v;
        if (pgm is { } p) s.Pgm = p;
        if (aud is { } a) s.Aud = a;
        if (utl is { } u) s.Utl = u;
        if (cue is { } c) s.Cue = c;
        // Sets only the target position; Process ramps the applied gain toward it using
        // SmoothingMs.
        if (fader is { } g) s.GainPos = (float)Math.Clamp(g, 0.0, 1.0);   // [0,1]; fader ramp smooths gain changes
        return true;
    }

    /// <summary>Snapshot the operational strip state (on, pgm, aud, utl, cue and gain per
    /// channel) for the config file. The fader ramp state and meters are not saved.</summary>
    public ChannelSnapshot[] Snapshot()
    {
        var chans = new ChannelSnapshot[_strips.Length];
        for (int k = 0; k < _strips.Length; k++)
            { var s = _strips[k]; chans[k] = new ChannelSnapshot(s.N, s.On, s.Pgm, s.Aud, s.Utl, s.Cue, Math.Round(s.GainPos, 4)); }
        return chans;
    }

    /// <summary>
    /// Per-channel meters as MeterPosition values: [0.0, 1.0] = −60..0 dBFS (exactly 0 at
    /// true silence).
    /// </summary>
    public double[] ChannelMeters()
    {
        // Surface contract: [0.0, 1.0], NOT raw metering dB.
        var m = new double[_chMeter.Length];
        for (int n = 0; n < m.Length; n++) m[n] = MeterPosition(_chMeter[n]);
        return m;
    }

    /// <summary>
    /// bus must be 0..4; anything else throws an index error.
    /// </summary>
    public double[] BusMeter(int bus) => new[]
    {
        MeterPosition(_busMeter[bus * 2]),
        MeterPosition(_busMeter[bus * 2 + 1]),
    };

    public float BusPeakRaw(int bus, int leg) => _busPeak[bus * 2 + leg];

    // Meter position from a raw linear peak: (dBFS + 60) / 60 clamped to [0.0, 1.0], so
    // −60 dBFS maps to 0.0 and 0 dBFS to 1.0. Peaks ≤ 1e-7 linear report 0.0.
    public static double MeterPosition(double peak)
        => peak <= 1e-7 ? 0.0 : Math.Clamp((20.0 * Math.Log10(peak) + 60.0) / 60.0, 0.0, 1.0);

    // Per-channel projection for the map/file writers (id/label/spare/in only). Safe from any thread.
    public IReadOnlyList<(int N, string Id, string Label, bool Spare, int[] In)> Map()
        => _strips.Select(s => (s.N, s.Id, s.Label, s.Spare, s.In)).ToList();

}
