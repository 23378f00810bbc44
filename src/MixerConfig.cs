using System.Text.Json;

namespace ValdaRel.Mixer;

// mixer.json (schema v2), read once at start. A section missing from the file keeps its
// defaults, so a file holding only `channels` loads.
public sealed class MixerConfig
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public AsioConfig Asio { get; set; } = new();
    public ControlConfig Control { get; set; } = new();
    public OutputConfig Output { get; set; } = new();
    public FaderConfig Fader { get; set; } = new();
    public MonitorConfig Monitor { get; set; } = new();
    public MicLogicConfig MicLogic { get; set; } = new();
    public List<MixMinusConfig> MixMinus { get; set; } = new();
    public List<ChannelConfig> Channels { get; set; } = new();

    public sealed class AsioConfig
    {
        public int SampleRate { get; set; } = 48000;
        public string Driver { get; set; } = "";
    }

    public sealed class ControlConfig
    {
        public int Port { get; set; }   // 0 = any free port
    }

    // Output pairs per bus; nothing leaves the interface until `enabled` is set.
    public sealed class OutputConfig
    {
        public bool Enabled { get; set; }
        public int[]? Pgm { get; set; }
        public int[]? Aud { get; set; }
        public int[]? Utl { get; set; }
        public int[]? Cue { get; set; }
    }

    public sealed class FaderConfig
    {
        public double UnityPosition { get; set; } = 0.75;
        public double TopDb { get; set; } = 10.0;
        public double SmoothingMs { get; set; } = 10.0;
    }

    public sealed class MonitorConfig
    {
        public bool Enabled { get; set; }
        public int[]? Out { get; set; }
        public double DimDbOnMicLive { get; set; } = -60.0;   // −60 and below = full mute
    }

    public sealed class MicLogicConfig
    {
        public bool Enabled { get; set; }
        public double DuckDb { get; set; } = -12.0;
        public int[] DuckChannels { get; set; } = Array.Empty<int>();   // channel numbers
        public double RampMs { get; set; } = 120.0;
    }

    public sealed class MixMinusConfig
    {
        public bool Enabled { get; set; }
        public int Channel { get; set; }   // the channel number this bus leaves out
        public int[]? Out { get; set; }
    }

    public sealed class ChannelConfig
    {
        public int N { get; set; }
        public string? Id { get; set; }   // null = spare
        public string? Label { get; set; }
        public string? Kind { get; set; }
        public int[]? In { get; set; }
        public bool DefaultPgm { get; set; }
    }

    public static MixerConfig Load(string path)
    {
        var cfg = JsonSerializer.Deserialize<MixerConfig>(File.ReadAllText(path), Json)!;
        // Two strips on one input would air the same source twice, so such a map is refused.
        var owner = new Dictionary<int, int>();
        foreach (var c in cfg.Channels)
            foreach (var i in c.In ?? Array.Empty<int>())
                if (!owner.TryAdd(i, c.N) && owner[i] != c.N)
                    throw new InvalidDataException($"Input {i} is mapped by both channel {owner[i]} and channel {c.N}. Each input may feed one strip only.");
        return cfg;
    }

    // Highest input index any channel maps, −1 if none: the engines size their inputs from it.
    public int MaxInputChannelNeeded()
        => Channels.SelectMany(c => c.In ?? Array.Empty<int>()).DefaultIfEmpty(-1).Max();

    // Highest output index among the bus pairs, the monitor and the enabled mix-minus buses.
    public int MaxOutputChannelNeeded()
        => new[] { Output.Pgm, Output.Aud, Output.Utl, Output.Cue, Monitor?.Out }
            .Concat(MixMinus.Where(m => m.Enabled).Select(m => m.Out))
            .SelectMany(p => p ?? Array.Empty<int>()).DefaultIfEmpty(-1).Max();
}
