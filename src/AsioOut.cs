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
        Invoke(() => result = func());
        return result;
    }

    public void Dispose()
    {
        if (_queue.IsAddingCompleted) return;
        _queue.CompleteAdding();
        // Queued actions still run before the thread exits; the join gives up after 10 seconds.
        _thread.Join(TimeSpan.FromSeconds(10));
        _queue.Dispose();
    }
}
