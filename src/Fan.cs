namespace TufFanControl
{
    /// The two fans the BIOS drives, each with its own temperature sensor and curve.
    public enum Fan
    {
        Cpu,
        Gpu
    }
}
