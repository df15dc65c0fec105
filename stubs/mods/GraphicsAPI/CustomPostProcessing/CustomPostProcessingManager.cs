// Stand-in for the GraphicsAPI mod (not the mod itself): its post-processing manager, whose static
// OnLoad event (kept from one game to the next) is raised once its post-processing has loaded.
using System;

namespace GraphicsAPI.CustomPostProcessing
{
    public partial class CustomPostProcessingManager
    {
        public static Action OnLoad;
    }
}
