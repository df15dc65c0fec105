// Stand-in for the Dissonance voice chat assembly (DissonanceVoip), which is not rebuilt: src has
// `using Dissonance; using Dissonance.Audio.Capture; using Dissonance.Audio.Playback;` without
// using any type from them. These stand-in placeholders only make those using directives resolve.
namespace Dissonance
{
    /// <summary>Placeholder so that `using Dissonance;` resolves.</summary>
    public class DissonancePlaceholder
    {
    }
}

namespace Dissonance.Audio.Capture
{
    /// <summary>Placeholder so that `using Dissonance.Audio.Capture;` resolves.</summary>
    public class CapturePlaceholder
    {
    }
}

namespace Dissonance.Audio.Playback
{
    /// <summary>Placeholder so that `using Dissonance.Audio.Playback;` resolves.</summary>
    public class PlaybackPlaceholder
    {
    }
}
