// Stand-in for the microscope hardware, shared by both device API stand-ins (stubs/Device for the
// service, stubs/CalreLor.Device for the desktop client); it names no device API type. One instance
// is one attached device: it produces camera frames that change, keeps the temperature near 37 °C,
// holds focus and zoom, and models the fluorescence LED: while the LED is on it overheats after the
// time the setting CALRELOR_LED_OVERHEAT_SECONDS gives (default 600), which switches it off until
// SetLedOff clears the overheat. CALRELOR_FLUO_POWER=unplugged says the fluorescence power is unplugged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ImageProcessing;

namespace DeviceSimulation
{
    public struct LedStatus
    {
        public LedStatus(bool powerPluggedIn, bool overheated)
        {
            PowerPluggedIn = powerPluggedIn;
            Overheated = overheated;
        }

        public bool PowerPluggedIn { get; }
        public bool Overheated { get; }
    }

    public class SimulatedMicroscope : IDisposable
    {
        public const double ExposureMinimum = 0.03;
        public const double ExposureMaximum = 1000;
        public const int FrameWidth = 320;
        public const int FrameHeight = 240;

        private readonly BehaviorSubject<double> _focus = new BehaviorSubject<double>(0.5);
        private readonly BehaviorSubject<bool> _isZoomed = new BehaviorSubject<bool>(false);
        private readonly BehaviorSubject<LedStatus> _led;
        private readonly TimeSpan _ledOverheatTime;
        private readonly object _lock = new object();
        private IDisposable _overheatTimer;
        private bool _isLedOn;

        public SimulatedMicroscope(string serial, bool hasFluo)
        {
            Serial = serial;
            HasFluo = hasFluo;
            _led = new BehaviorSubject<LedStatus>(new LedStatus(
                !string.Equals(Environment.GetEnvironmentVariable("CALRELOR_FLUO_POWER"), "unplugged", StringComparison.OrdinalIgnoreCase),
                false));
            _ledOverheatTime = TimeSpan.FromSeconds(
                double.TryParse(Environment.GetEnvironmentVariable("CALRELOR_LED_OVERHEAT_SECONDS"), out var seconds) ? seconds : 600);

            TemperatureCelsius = Observable.Interval(TimeSpan.FromSeconds(2))
                .Select(n => Math.Round(37 + 0.3 * Math.Sin(n / 10.0), 1))
                .StartWith(37.0)
                .DistinctUntilChanged()
                .Replay(1)
                .RefCount();
            Frames = Observable.Interval(TimeSpan.FromMilliseconds(100))
                .Select(CreateFrame)
                .Publish()
                .RefCount();
        }

        /// <summary>
        /// The devices that the setting CALRELOR_DEVICES lists, comma separated, each "serial" or
        /// "serial:fluo" for one with fluorescence; by default one fluorescence device "LUX-0001".
        /// </summary>
        public static IList<SimulatedMicroscope> FromSetting()
        {
            var setting = Environment.GetEnvironmentVariable("CALRELOR_DEVICES");
            return (string.IsNullOrWhiteSpace(setting) ? "LUX-0001:fluo" : setting)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim().Split(':'))
                .Select(parts => new SimulatedMicroscope(parts[0], parts.Length > 1 && parts[1] == "fluo"))
                .ToList();
        }

        public string Serial { get; }
        public bool HasFluo { get; }
        public IObservable<double> TemperatureCelsius { get; }
        public IObservable<CameraImage> Frames { get; }
        public IObservable<double> Focus => _focus.AsObservable();
        public IObservable<bool> IsZoomed => _isZoomed.AsObservable();
        public bool IsZoomedNow => _isZoomed.Value;
        public IObservable<LedStatus> Led => _led.AsObservable();

        public void SetFocus(double focus) => _focus.OnNext(focus);

        public void SetZoom(bool isZoomed) => _isZoomed.OnNext(isZoomed);

        /// <summary>
        /// The fluorescence LED is on while a fluorescence channel is selected, if the device has one,
        /// its power is plugged in and it has not overheated.
        /// </summary>
        public void SetFluoLed(bool on)
        {
            lock (_lock)
            {
                var status = _led.Value;
                on = on && HasFluo && status.PowerPluggedIn && !status.Overheated;
                if (on == _isLedOn)
                {
                    return;
                }
                _isLedOn = on;
                _overheatTimer?.Dispose();
                _overheatTimer = on ? Observable.Timer(_ledOverheatTime).Subscribe(_ => Overheat()) : null;
            }
        }

        public void SetLedOff()
        {
            lock (_lock)
            {
                SetFluoLed(false);
                if (_led.Value.Overheated)
                {
                    _led.OnNext(new LedStatus(_led.Value.PowerPluggedIn, false));
                }
            }
        }

        public void Dispose()
        {
            _overheatTimer?.Dispose();
            _focus.Dispose();
            _isZoomed.Dispose();
            _led.Dispose();
        }

        private void Overheat()
        {
            lock (_lock)
            {
                _isLedOn = false;
                _led.OnNext(new LedStatus(_led.Value.PowerPluggedIn, true));
            }
        }

        /// <summary>
        /// Diagonal stripes that move on each frame, twice as wide when zoomed in, bright on dark
        /// while the fluorescence LED is on and dark on bright otherwise.
        /// </summary>
        private CameraImage CreateFrame(long frameNumber)
        {
            var stripeWidth = _isZoomed.Value ? 32 : 16;
            var isLedOn = _isLedOn;
            var pixels = new byte[FrameWidth * FrameHeight];
            for (var y = 0; y < FrameHeight; y++)
            {
                for (var x = 0; x < FrameWidth; x++)
                {
                    var isStripe = (x + y + frameNumber * 4) / stripeWidth % 2 == 0;
                    pixels[y * FrameWidth + x] = isStripe == isLedOn ? (byte)220 : (byte)40;
                }
            }
            return new CameraImage(FrameWidth, FrameHeight, PixelDepthMode.Gray8, pixels);
        }
    }
}
