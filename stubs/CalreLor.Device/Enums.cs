// Stand-in for the maker's device library (newer generation, as 001_WelmeRix calls it): enums.
namespace CalreLor.Device.Core.Enums
{
    /// <summary>
    /// The files name one LED by several names; each alias has the value of its LED.
    /// </summary>
    public enum LedChannel
    {
        Brightfield = 0,
        White = Brightfield,
        Bf = Brightfield,
        Green = 1,
        Fluo1 = Green,
        Red = 2
    }

    public enum SnapType
    {
        ManualCapture,
        Experiment
    }
}

namespace CalreLor.Device.Device
{
    public enum DeviceState
    {
        Disconnected = 0,
        NotConnected = Disconnected,
        Connected,
        Ready,
        Error,
        OccupiedByOtherApp
    }
}
