// Stand-in for the Motion Tracker V3 mod (not the mod itself): its settings, as static fields
// (global namespace, as the mod has it).
public static class MotionTrackerConfig
{
    public static float MotionTrackerRange = 30f;
    public static float MotionTrackerVolume = 0.5f;
    // Beep pitch for a contact at the edge of the range, and right beside the tracker.
    public static float MotionTrackerMinPitch = 1f;
    public static float MotionTrackerMaxPitch = 1.3f;
}
