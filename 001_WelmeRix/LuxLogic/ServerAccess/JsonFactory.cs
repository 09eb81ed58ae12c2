using CalreLor.Device.Core.Enums;

namespace CalreLor.LuxLogic.ServerAccess.JsonObjects
{
    public static class JsonFactory
    {
        public static JsonFluoChannel GetFluoChannelObject(LedChannel channel, double exposure, int gain, double gamma, int brightness)
        {
            return new JsonFluoChannel
            {
                Channel = ChannelName(channel),
                Exposure = exposure,
                Gain = gain,
                Gamma = gamma,
                Brightness = brightness
            };
        }

        // The enum holds several names for one LED, so its own ToString can't be relied on.
        internal static string ChannelName(LedChannel channel)
        {
            switch (channel)
            {
                case LedChannel.Green: return "Green";
                case LedChannel.Red: return "Red";
                default: return "Brightfield";
            }
        }
    }
}
