/*
 * Keeps a list of fluorescence channel settings editable through one selected channel, and copies
 * those settings into the experiment's capture settings held by the config manager. The
 * constructor either seeds the capture settings with the Fluo1 channel or writes the stored values
 * back onto the matching channels, then selects Fluo1. Each value setter checks the value against
 * a range, writes it to the selected channel, copies it onto the matching capture setting through
 * SyncExperimentWithChannel, and then reports the channel through the change callback.
 * UpdateLimits replaces the channel objects with rebuilt ones that carry new ranges, keeps each
 * value clamped into its new range, and keeps the selection by LED channel. When
 * UseSelectedChannelInExperiment removes the last capture setting, Fluo1 is added back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Caliburn.Micro;
using CalreLor.Device.Core.Models;
using WelmeRix.Configuration;
using WelmeRix.Models;
using WelmeRix.ViewModels.Commands;
using ICommand = System.Windows.Input.ICommand;

namespace WelmeRix.ViewModels
{
    internal class FluoConfigViewModel : Screen
    {
        /// <summary>
        /// Smallest exposure change the Exposure setter accepts. For example, starting from 0, a
        /// new value of 0.005 is ignored and 0.009 is applied.
        /// </summary>
        private const double ExposureChangedDelta = 0.009;
        /// <summary>
        /// Smallest focus offset change the FocusOffset setter accepts. For example, starting from
        /// 0, a new value of 0.0005 is ignored and 0.001 is applied.
        /// </summary>
        private const double FocusOffsetChangedDelta = 0.001;

        private readonly ExperimentConfigManager _configManager;
        /// <summary>
        /// Receives the channel after every accepted edit and every selection change. It may be
        /// null, in which case nothing is reported.
        /// </summary>
        private readonly Action<FluoChannelModel> _onConfigurationChanged;
        private readonly Action _onLongAdjustmentStarted;
        private readonly Action _onLongAdjustmentFinished;
        /// <summary>
        /// Invoked by ForceLedOn before it re-sends the channel.
        /// </summary>
        private readonly Action _resetFluoOverheatState;
        /// <summary>
        /// Starts as Empty rather than null, so the range and value getters have a channel to read
        /// before one is selected. The constructor's Empty check depends on this starting value.
        /// </summary>
        private FluoChannelModel _selectedChannel = FluoChannelModel.Empty;
        private FluoLedTemperatureState _fluoLedTemperatureState;

        public FluoConfigViewModel(
            IEnumerable<FluoChannelModel> availableChannels,
            ExperimentConfigManager configManager,
            Action<FluoChannelModel> onConfigurationChanged = null,
            Action onLongAdjustmentStarted = null,
            Action onLongAdjustmentFinished = null,
            Action resetFluoOverheatState = null)
        {
#pragma warning disable HAA0101
            // The channel objects are placed into a new observable collection. Adding or removing
            // items later does not change the caller's sequence.
            AvailableChannels = availableChannels != null ? new ObservableCollection<FluoChannelModel>(availableChannels) : throw new ArgumentNullException(nameof(availableChannels));
#pragma warning restore HAA0101
            _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            _onConfigurationChanged = onConfigurationChanged;
            _onLongAdjustmentStarted = onLongAdjustmentStarted;
            _onLongAdjustmentFinished = onLongAdjustmentFinished;
            _resetFluoOverheatState = resetFluoOverheatState;
            _fluoLedTemperatureState = FluoLedTemperatureState.InvalidLedTemperatureState;

            // First throws if no channel uses Fluo1, so the channel list must contain Fluo1.
            var defaultChannel = AvailableChannels.First(x => x.LedChannel == CalreLor.Device.Core.Enums.LedChannel.Fluo1);
            // With no stored capture settings, Fluo1 is marked as used and becomes the only
            // channel in the experiment.
            if (!_configManager.CaptureSettings.Any())
            {
                defaultChannel.UseInExperiment = true;
                _configManager.AddCaptureSettings(defaultChannel);
            }
            else
            {
                // Each stored setting is written back onto the channel with the same LED channel.
                // First throws if a stored setting names an LED channel that is not in the list.
                _configManager.CaptureSettings.ToList().ForEach(setting =>
                {
                    var matchingChannel = AvailableChannels.First(x => x.LedChannel == setting.LedChannel);
                    matchingChannel.Exposure = setting.Exposure;
                    matchingChannel.Gain = setting.Gain;
                    matchingChannel.Gamma = setting.Gamma;
                    matchingChannel.Brightness = setting.Brightness;
                    matchingChannel.FocusOffset = setting.FocusOffset;
                    matchingChannel.UseInExperiment = setting.UseInExperiment;
                });
            }

            // This is always true here because the field still holds its starting Empty value.
            // Fluo1 is therefore selected, and the change callback fires once during construction.
            if (_selectedChannel == FluoChannelModel.Empty)
                SelectedChannel = defaultChannel;
        }

        public FluoLedTemperatureState FluoLedTemperatureState
        {
            get => _fluoLedTemperatureState;

            set
            {
                // Equal states arriving again are ignored and raise no change notification.
                if (value.Equals(_fluoLedTemperatureState)) return;
                _fluoLedTemperatureState = value;
                NotifyOfPropertyChange(nameof(FluoLedTemperatureState));
            }
        }

        /// <summary>
        /// Re-sends the selected channel twice: first with brightness lowered by one, then as is.
        /// Both sends pass the same object, so its brightness is raised back before the second.
        /// </summary>
        public ICommand ForceLedOn => new GenericCommand(o => true, o =>
        {
            _resetFluoOverheatState?.Invoke();
            var tempSelectedChannel = SelectedChannel;
            tempSelectedChannel.Brightness -= 1;
            _onConfigurationChanged?.Invoke(tempSelectedChannel);
            tempSelectedChannel.Brightness += 1;

            _onConfigurationChanged?.Invoke(SelectedChannel);
        });

        public ObservableCollection<FluoChannelModel> AvailableChannels { get; }

        public FluoChannelModel SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                // Assigning the same instance does nothing. All range and value getters read
                // through _selectedChannel, so each one is notified, and then the new channel is
                // reported through the change callback.
                if (_selectedChannel != value && _selectedChannel != null)
                {
                    _selectedChannel = value;
                    NotifyOfPropertyChange(nameof(SelectedChannel));
                    NotifyOfPropertyChange(nameof(ExposureMinimum));
                    NotifyOfPropertyChange(nameof(ExposureMaximum));
                    NotifyOfPropertyChange(nameof(Exposure));
                    NotifyOfPropertyChange(nameof(IsGainEnabled));
                    NotifyOfPropertyChange(nameof(GainMinimum));
                    NotifyOfPropertyChange(nameof(GainMaximum));
                    NotifyOfPropertyChange(nameof(Gain));
                    NotifyOfPropertyChange(nameof(IsGammaEnabled));
                    NotifyOfPropertyChange(nameof(GammaMinimum));
                    NotifyOfPropertyChange(nameof(GammaMaximum));
                    NotifyOfPropertyChange(nameof(Gamma));
                    NotifyOfPropertyChange(nameof(BrightnessMinimum));
                    NotifyOfPropertyChange(nameof(BrightnessMaximum));
                    NotifyOfPropertyChange(nameof(Brightness));
                    NotifyOfPropertyChange(nameof(FocusOffset));
                    NotifyOfPropertyChange(nameof(FocusOffsetMinimum));
                    NotifyOfPropertyChange(nameof(FocusOffsetMaximum));
                    NotifyOfPropertyChange(nameof(UseSelectedChannelInExperiment));

                    _onConfigurationChanged?.Invoke(value);
                }
            }
        }

        public double ExposureMinimum => _selectedChannel.ExposureMinimum;

        public double ExposureMaximum => _selectedChannel.ExposureMaximum;

        public double Exposure
        {
            get => _selectedChannel.Exposure;
            set
            {
                // A rejected value leaves the channel unchanged and sends nothing. A value is
                // rejected if it is outside the channel's range or closer than
                // ExposureChangedDelta to the current value.
                if (value < _selectedChannel.ExposureMinimum ||
                    value > _selectedChannel.ExposureMaximum ||
                    !(Math.Abs(_selectedChannel.Exposure - value) >= ExposureChangedDelta)) return;
                _selectedChannel.Exposure = value;
                NotifyOfPropertyChange(nameof(Exposure));

                // The capture setting is updated before the callback runs, so a listener that
                // reads the config manager during the callback already sees the new value.
                SyncExperimentWithChannel(_selectedChannel);
                _onConfigurationChanged?.Invoke(_selectedChannel);
            }
        }

        public bool IsGainEnabled => _selectedChannel.IsGainEnabled;

        public int GainMinimum => _selectedChannel.GainMinimum;

        public int GainMaximum => _selectedChannel.GainMaximum;

        public int Gain
        {
            get => _selectedChannel.Gain;
            set
            {
                // Integer values: any difference of one or more is a change. An equal value or one
                // outside the channel's limits is dropped.
                if (value < _selectedChannel.GainMinimum || value > _selectedChannel.GainMaximum ||
                    _selectedChannel.Gain == value) return;
                _selectedChannel.Gain = value;
                NotifyOfPropertyChange(nameof(Gain));

                SyncExperimentWithChannel(_selectedChannel);
                _onConfigurationChanged?.Invoke(_selectedChannel);
            }
        }

        public bool IsGammaEnabled => _selectedChannel.IsGammaEnabled;

        public double GammaMinimum => _selectedChannel.GammaMinimum;

        public double GammaMaximum => _selectedChannel.GammaMaximum;

        public double Gamma
        {
            get => _selectedChannel.Gamma;
            set
            {
                // Unlike Exposure, Gamma has no minimum step, so any exact difference counts as a
                // change.
                if (value < _selectedChannel.GammaMinimum || value > _selectedChannel.GammaMaximum ||
                    _selectedChannel.Gamma == value) return;
                _selectedChannel.Gamma = value;
                NotifyOfPropertyChange(nameof(Gamma));

                SyncExperimentWithChannel(_selectedChannel);
                _onConfigurationChanged?.Invoke(_selectedChannel);
            }
        }

        public int BrightnessMinimum => _selectedChannel.BrightnessMinimum;

        public int BrightnessMaximum => _selectedChannel.BrightnessMaximum;

        public int Brightness
        {
            get => _selectedChannel.Brightness;
            set
            {
                // Same pattern as Gain: range check against the selected channel, then sync and
                // report.
                if (value < _selectedChannel.BrightnessMinimum || value > _selectedChannel.BrightnessMaximum ||
                    _selectedChannel.Brightness == value) return;
                _selectedChannel.Brightness = value;
                NotifyOfPropertyChange(nameof(Brightness));

                SyncExperimentWithChannel(_selectedChannel);
                _onConfigurationChanged?.Invoke(_selectedChannel);
            }
        }

        /// <summary>
        /// These fixed bounds are used by the FocusOffset setter instead of the channel's own
        /// FocusOffsetMinimum and FocusOffsetMaximum. UpdateLimits uses the channel's own bounds
        /// for clamping.
        /// </summary>
        public double FocusOffsetMinimum => -0.02;

        public double FocusOffsetMaximum => 0.02;

        public double FocusOffset
        {
            get => _selectedChannel.FocusOffset;
            set
            {
                // For example, 0.03 is rejected outright as out of range. Moving from 0.0100 to
                // 0.0105 is rejected because the difference is below FocusOffsetChangedDelta.
                if (value < FocusOffsetMinimum || value > FocusOffsetMaximum ||
                    !(Math.Abs(_selectedChannel.FocusOffset - value) >= FocusOffsetChangedDelta)) return;
                _selectedChannel.FocusOffset = value;
                NotifyOfPropertyChange(nameof(FocusOffset));

                SyncExperimentWithChannel(_selectedChannel);
                _onConfigurationChanged?.Invoke(_selectedChannel);
            }
        }

        public bool UseSelectedChannelInExperiment
        {
            get => _selectedChannel.UseInExperiment;
            set
            {
                // Setting the flag to the value it already has does nothing, so the capture
                // settings are only changed on a real toggle.
                if (_selectedChannel.UseInExperiment == value)
                    return;

                //Dissabling the only channel in the experiment
                if (!value &&
                    _selectedChannel.LedChannel == CalreLor.Device.Core.Enums.LedChannel.Fluo1 &&
                    _configManager.CaptureSettings.Count() == 1)
                    return;

                // The flag is set on the channel before the capture settings change, so
                // AddCaptureSettings receives a channel that is already marked as used.
                _selectedChannel.UseInExperiment = value;
                NotifyOfPropertyChange(nameof(UseSelectedChannelInExperiment));

                if (value)
                {
                    _configManager.AddCaptureSettings(_selectedChannel);
                }
                else
                {
                    // Removal matches by LED channel, not by instance. If no capture settings
                    // remain, Fluo1 is switched on and added. For example, disabling Fluo2 while
                    // it is the only used channel puts Fluo1 back into the experiment.
                    _configManager.RemoveCaptureSettings(x => x.LedChannel == _selectedChannel.LedChannel);
                    if (!_configManager.CaptureSettings.Any())
                    {
                        var defaultChannel
                            = AvailableChannels.First(x => x.LedChannel == CalreLor.Device.Core.Enums.LedChannel.Fluo1);
                        defaultChannel.UseInExperiment = true;
                        _configManager.AddCaptureSettings(defaultChannel);
                        NotifyOfPropertyChange(nameof(AvailableChannels));
                    }
                }
            }
        }

        /// <summary>
        /// Only forwards to the optional callback. Nothing happens if no callback was given.
        /// </summary>
        public void StartLongAdjustment()
        {
            _onLongAdjustmentStarted?.Invoke();
        }

        /// <summary>
        /// Only forwards to the optional callback. Nothing happens if no callback was given.
        /// </summary>
        public void CompleteLongAdjustment()
        {
            _onLongAdjustmentFinished?.Invoke();
        }

        /// <summary>
        /// Capture settings are emptied first and then refilled from the rebuilt channels that are
        /// marked as used.
        /// </summary>
        public void UpdateLimits(IEnumerable<FluoChannelModel> updatedChannels)
        {
            _configManager.ClearCaptureSettings();
            // The LED channel is remembered so the selection can move to the rebuilt object with
            // the same LED channel.
            var selectedLedChannel = _selectedChannel.LedChannel;

#pragma warning disable HAA0601, HAA0603
            updatedChannels.Select(updatedChannel =>
            {
                // First throws if an updated channel has an LED channel that is not already in
                // AvailableChannels. Current values are clamped into the new ranges; for example,
                // an exposure of 50 with a new range of 1 to 40 becomes 40.
                var currentChannel = AvailableChannels.First(x => x.LedChannel == updatedChannel.LedChannel);
                return new FluoChannelModel(
                    updatedChannel.Name,
                    updatedChannel.LedChannel,
                    updatedChannel.CameraMode,
                    updatedChannel.ImageSize,
                    updatedChannel.ExposureMinimum,
                    updatedChannel.ExposureMaximum,
                    Constrain(currentChannel.Exposure, updatedChannel.ExposureMinimum, updatedChannel.ExposureMaximum),
                    updatedChannel.BrightnessMinimum,
                    updatedChannel.BrightnessMaximum,
                    (int)Constrain(
                        currentChannel.Brightness,
                        updatedChannel.BrightnessMinimum,
                        updatedChannel.BrightnessMaximum),
                    updatedChannel.IsGainEnabled,
                    updatedChannel.GainMinimum,
                    updatedChannel.GainMaximum,
                    (int)Constrain(currentChannel.Gain, updatedChannel.GainMinimum, updatedChannel.GainMaximum),
                    updatedChannel.IsGammaEnabled,
                    updatedChannel.GammaMinimum,
                    updatedChannel.GammaMaximum,
                    Constrain(currentChannel.Gamma, updatedChannel.GammaMinimum, updatedChannel.GammaMaximum),
                    Constrain(
                        currentChannel.FocusOffset,
                        updatedChannel.FocusOffsetMinimum,
                        updatedChannel.FocusOffsetMaximum),
                    updatedChannel.FocusOffsetMinimum,
                    updatedChannel.FocusOffsetMaximum,
                    currentChannel.UseInExperiment);
            })
                .ToList()
                .ForEach(channel =>
                {
                    // New objects are appended after the old ones. The previously selected object
                    // therefore stays in the collection while SelectedChannel switches to its
                    // replacement.
                    AvailableChannels.Add(channel);
                    if (channel.LedChannel == selectedLedChannel)
                        SelectedChannel = channel;
                    if (channel.UseInExperiment)
                        _configManager.AddCaptureSettings(channel);
                });

            // Removes as many items from the front as updatedChannels holds. For example, 3 old
            // items plus 3 appended ones give 6, and removing 3 leaves only the rebuilt ones.
            // updatedChannels is enumerated again here.
            Enumerable.Range(0, updatedChannels.Count()).ToList().ForEach(_ => AvailableChannels.RemoveAt(0));
#pragma warning restore HAA0601, HAA0603
        }

        /// <summary>
        /// Clamps value into the range from minimum to maximum. For example, with a range of 0 to
        /// 100, 120 gives 100 and -5 gives 0.
        /// </summary>
        private static double Constrain(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        private void SyncExperimentWithChannel(FluoChannelModel channelModel)
        {
            // Copies the five tunable values onto the capture setting for the same LED channel. A
            // channel that is not in the experiment has no capture setting and is skipped.
            // UseInExperiment is not copied here; it is handled by adding and removing capture
            // settings.
            var experimentChannelModel = _configManager.CaptureSettings
                .FirstOrDefault(x => x.LedChannel == channelModel.LedChannel);
            if (experimentChannelModel == null) return;
            experimentChannelModel.Gain = channelModel.Gain;
            experimentChannelModel.Exposure = channelModel.Exposure;
            experimentChannelModel.Gamma = channelModel.Gamma;
            experimentChannelModel.Brightness = channelModel.Brightness;
            experimentChannelModel.FocusOffset = channelModel.FocusOffset;
        }
    }
}
