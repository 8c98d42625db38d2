namespace TufFanControl
{
    /// fanctl.exe: the command line; its exit code is Cli.Run's.
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Cli.Run(args);
        }
    }
}
