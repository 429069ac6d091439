namespace KORA
{
    /// <summary>장치.</summary>
    public enum Device { SAS, RCS, Gear, Lights, Brakes, Solar, Parachutes }
}
