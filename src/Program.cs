/*
 * Runs the mixer: with --self-test it returns the self-test's result; otherwise it loads the
 * config from the first argument not starting with "--" (default mixer.json), starts the control
 * server, then the simulated or ASIO engine, and blocks until SIGINT or SIGTERM. A config or
 * engine failure exits with 1.
 */
using System.Runtime.InteropServices;

namespace ValdaRel.Mixer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test")) return SelfTest.Run();

        var path = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "mixer.json";
        MixerConfig cfg;
        try { cfg = MixerConfig.Load(path); }
        catch (Exception e) { Console.Error.WriteLine($"{path}: {e.Message}"); return 1; }

        var core = new MixerCore(cfg, cfg.Asio.SampleRate);
        using var server = new ControlServer(cfg, core);
        server.Start();
        // Port reads the bound listener, so a configured port of 0 logs the port actually chosen.
        Log.Info($"control surface: ws://<this machine>:{server.Port}/");

        IDisposable engine;
        try
        {
            if (args.Contains("--simulate")) { var sim = new SimEngine(cfg, core); sim.Start(); engine = sim; }
            else { var asio = new AsioEngine(cfg, core); asio.Start(); engine = asio; }
        }
        catch (Exception e)
        {
            // No fallback to simulation: an air mixer must say that it has no interface.
            Log.Error($"the audio engine could not start: {e.Message}");
            return 1;
        }

        using var stop = new ManualResetEventSlim();
        // Setting Cancel keeps the runtime from ending the process at once, so the engine is
        // disposed before Main returns.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        Log.Info("stopping");
        engine.Dispose();
        return 0;
    }
}
