namespace ValdaRel.Mixer;

// Fader position [0, 1] → gain. 0 dB at UnityPosition; above it the gain rises linearly in dB to
// TopDb at the top; below it the gain falls 10 dB per quarter of travel, and the bottom quarter
// also fades linearly to true silence at 0, so the curve stays continuous and monotonic.
public static class FaderLaw
{
    public static double ToDb(double pos, MixerConfig.FaderConfig f)
    {
        double u = f.UnityPosition;
        if (pos >= u) return u >= 1.0 ? 0.0 : f.TopDb * (pos - u) / (1.0 - u);
        double db = -40.0 * (u - pos);
        // log10(0) is −inf, so position 0 reads −inf dB and exactly 0 linear.
        return pos >= 0.25 ? db : db + 20.0 * Math.Log10(pos / 0.25);
    }

    public static double ToLinear(double pos, MixerConfig.FaderConfig f) => Math.Pow(10.0, ToDb(pos, f) / 20.0);
}
