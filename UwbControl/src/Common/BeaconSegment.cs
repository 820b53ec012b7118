namespace Dordeto_Common
{
    /// <summary>
    /// A run of beacon slots that a DRP allocation request waits on; UwbDevice only lists them.
    /// </summary>
    public class BeaconSegment
    {
    }
}
