namespace DorroRa
{
    /// <summary>
    /// Marks the PlayerLoop system EggPose inserts, so it can be found (and not inserted twice).
    /// </summary>
    public struct PelvitiaEggPoseStep { }
}
