using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using NAudio.Wave;

namespace ValdaRel.Mixer;

/// <summary>Paces the core to a fixed block rate — the stand-in for the ASIO callback.</summary>
public sealed class SimEngine : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly MixerConfig _cfg;
    private readonly MixerCore _core;
    private readonly int _frames;
    private Thread? _thread;
    private long _blocks;

    public SimEngine(MixerConfig cfg, MixerCore core, int frames = 256)
        => (_cfg, _core, _frames) = (cfg, core, frames);

    public long Blocks => Interlocked.Read(ref _blocks);
    public bool Running { get; private set; }

    public void Start()
    {
        Running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "valdarel-sim", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        Log.Info($"SIMULATION mode: {_cfg.Channels.Count} strips fed by a tone generator at {_cfg.Asio.SampleRate} Hz, {_frames} frames/block. No audio hardware is touched.");
    }

    private void Loop()
    {
        int sr = _cfg.Asio.SampleRate;
        // inputs and outputs are sized separately, so an irregular mix (say 2 in / 16 out) is covered.
        int inCh = _cfg.MaxInputChannelNeeded() + 1, outCh = _cfg.MaxOutputChannelNeeded() + 1;
        var inputs = new float[Math.Max(inCh, 1)][];
        for (int i = 0; i < inputs.Length; i++) inputs[i] = new float[_frames];
        var outputs = new float[Math.Max(outCh, 1)][];
        for (int i = 0; i < outputs.Length; i++) outputs[i] = new float[_frames];

        // one phase and one pitch per fed channel, so the tones differ from channel to channel;
        // the level wobble rate also steps by 0.013 Hz per channel.
        var phase = new double[inputs.Length];
        var freq = new double[inputs.Length];
        // Pitch rises a whole tone per channel: channel 0 is 220 Hz, channel 6 is 440 Hz, channel
        // 12 is 880 Hz.
        for (int i = 0; i < inputs.Length; i++) freq[i] = 220.0 * Math.Pow(2.0, i / 6.0);
        double blockSec = _frames / (double)sr;

        var clock = Stopwatch.StartNew();
        double due = 0, t = 0;
        while (!_cts.IsCancellationRequested)
        {
            // fake the interface: generate this block's input...
            for (int ch = 0; ch < inputs.Length; ch++)
            {
                // Level swings between 0.05 and 0.65, so the tone never clips and never fully goes
                // silent.
                double level = 0.35 + 0.30 * Math.Sin(2 * Math.PI * (0.07 + ch * 0.013) * t);
                double w = 2 * Math.PI * freq[ch] / sr;
                var buf  = inputs[ch];
                var ph   = phase[ch];
                // Wrapping by one turn keeps the phase small so its double precision does not
                // drift over long runs; only one subtraction is needed because w stays below 2π
                // while freq is under sr.
                for (int n = 0; n < _frames; n++) { buf[n] = (float)(level * Math.Sin(ph)); ph += w; if (ph > 2 * Math.PI) ph -= 2 * Math.PI; }
                phase[ch] = ph;
            }

            // ...mix it, and deliver the result (just dropped).
            _core.Process(inputs, outputs, _frames);
            Interlocked.Increment(ref _blocks);
            t += blockSec;

            // ...then wait out the rest of the block at real time, as a real interface's callback would.
            due += blockSec;
            // The deadline is accumulated from the stopwatch rather than slept per block, so
            // oversleeping on one block shortens the next wait and the rate does not drift.
            double wait = due - clock.Elapsed.TotalSeconds;
            // Waits under 1 ms are skipped because Thread.Sleep cannot resolve them; the next
            // block catches up instead.
            if (wait > 0.001)
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            else if (wait < -1.0)
                due = clock.Elapsed.TotalSeconds;   // fell badly behind: stop trying to catch up
        }
        // Cleared only after the loop exits, so Running stays true from Start until cancellation
        // is observed, including any pending sleep.
        Running = false;
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _thread?.Join(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }
}

/// <summary>
/// Runs commands, in order, on one dedicated single-threaded apartment (STA) thread, as COM
/// (ASIO) drivers require.
/// </summary>
public sealed class StaExecutor : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public StaExecutor(string name)
    {
        // Not a background thread, so the process stays alive until Dispose completes the queue
        // and the pump drains it.
        _thread = new Thread(Pump) { Name = name, IsBackground = false };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public ApartmentState Apartment => _thread.GetApartmentState();

    private void Pump()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); } catch { /* an action owns its own error reporting */ }
        }
    }

    /// <summary>Runs <paramref name="action"/> on the STA thread and waits for it to finish.</summary>
    public void Invoke(Action action)
    {
        // Called from the STA thread itself, queuing and waiting would deadlock, so the action
        // runs inline.
        if (Thread.CurrentThread == _thread) { action(); return; }
        if (_queue.IsAddingCompleted) throw new ObjectDisposedException(nameof(StaExecutor), "the STA apartment has already been shut down");

        using var done = new ManualResetEventSlim();
        ExceptionDispatchInfo? captured = null;
        _queue.Add(() =>
        {
            try { action(); }
            catch (Exception e) { captured = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrows on the caller's thread with the original stack trace preserved.
        captured?.Throw();
    }

    public T Invoke<T>(Func<T> func)
    {
        T result = default!;
        Invoke(() => { result = func(); });
        return result;
    }

    public void Dispose()
    {
        if (_queue.IsAddingCompleted) return;
        _queue.CompleteAdding();
        // Queued actions still run before the thread exits; the join gives up after 10 seconds,
        // and then the queue is left to the pump to drain, not disposed under it.
        if (_thread.Join(TimeSpan.FromSeconds(10))) _queue.Dispose();
    }
}

/// <summary>
/// Drives the core from the ASIO interface through NAudio's AsioOut: the recorded inputs are
/// mixed in the buffer callback and the buses are handed back through <see cref="Read"/>.
/// Every AsioOut call runs on one <see cref="StaExecutor"/>, as COM (ASIO) drivers require.
/// </summary>
public sealed class AsioEngine : IWaveProvider, IDisposable
{
    private readonly MixerConfig _cfg;
    private readonly MixerCore _core;
    private readonly int _inCh, _outCh;
    private StaExecutor? _sta;
    private AsioOut? _asio;
    private int _frames;
    private float[] _interleavedIn = Array.Empty<float>(), _interleavedOut = Array.Empty<float>();
    private float[][] _inputs = Array.Empty<float[]>(), _outputs = Array.Empty<float[]>();

    public AsioEngine(MixerConfig cfg, MixerCore core)
    {
        (_cfg, _core) = (cfg, core);
        // inputs and outputs are sized separately, as in SimEngine.
        _inCh = Math.Max(cfg.MaxInputChannelNeeded() + 1, 1);
        _outCh = Math.Max(cfg.MaxOutputChannelNeeded() + 1, 1);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(cfg.Asio.SampleRate, _outCh);
    }

    // NAudio converts this float format to the driver's own sample type.
    public WaveFormat WaveFormat { get; }

    public void Start()
    {
        try
        {
            _sta = new StaExecutor("valdarel-asio");
            _sta.Invoke(() =>
            {
                _asio = new AsioOut(_cfg.Asio.Driver);
                _asio.AudioAvailable += OnAudioAvailable;
                _asio.InitRecordAndPlayback(this, _inCh, _cfg.Asio.SampleRate);
                Size(_asio.FramesPerBuffer);
                _asio.Play();
            });
            Log.Info($"ASIO mode: driver '{_cfg.Asio.Driver}' at {_cfg.Asio.SampleRate} Hz, {_inCh} in / {_outCh} out, {_frames} frames/buffer.");
        }
        catch { Dispose(); throw; }
    }

    private void Size(int frames)
    {
        _frames = frames;
        _interleavedIn = new float[frames * _inCh];
        _interleavedOut = new float[frames * _outCh];
        _inputs = Enumerable.Range(0, _inCh).Select(_ => new float[frames]).ToArray();
        _outputs = Enumerable.Range(0, _outCh).Select(_ => new float[frames]).ToArray();
    }

    // The driver's buffer callback: de-interleave, mix, interleave for Read, which NAudio calls next.
    private void OnAudioAvailable(object? sender, AsioAudioAvailableEventArgs e)
    {
        int frames = e.SamplesPerBuffer;
        if (frames > _frames) Size(frames);   // only when the driver changes its buffer size
        e.GetAsInterleavedSamples(_interleavedIn);
        for (int ch = 0; ch < _inCh; ch++)
            for (int n = 0; n < frames; n++) _inputs[ch][n] = _interleavedIn[n * _inCh + ch];
        _core.Process(_inputs, _outputs, frames);
        for (int ch = 0; ch < _outCh; ch++)
            for (int n = 0; n < frames; n++) _interleavedOut[n * _outCh + ch] = _outputs[ch][n];
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        Buffer.BlockCopy(_interleavedOut, 0, buffer, offset, count);
        return count;
    }

    public void Dispose()
    {
        if (_sta is null) return;
        try
        {
            _sta.Invoke(() =>
            {
                if (_asio?.PlaybackState == PlaybackState.Playing) _asio.Stop();
                _asio?.Dispose();
                _asio = null;
            });
        }
        catch (Exception e) { Log.Error($"ASIO stop: {e.Message}"); }
        _sta.Dispose();
        _sta = null;
    }
}
