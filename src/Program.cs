namespace ValdaRel.Mixer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test")) return SelfTest.Run();
        return 0;
    }
}
