/*
 * Holds the programs' shared feature flags; each FeatureFlag takes its own property's name through
 * nameof as its name.
 */
using Util;

namespace CalreLor.LuxLogic.Configuration
{
    public static class StandardFeatureFlags
    {
        /// <summary>Treats every device as one with fluorescence.</summary>
        public static FeatureFlag ForceFluo { get; } = new FeatureFlag(nameof(ForceFluo));

        public static FeatureFlag FullFrameZoomedIn { get; } = new FeatureFlag(nameof(FullFrameZoomedIn));
    }
}
