/*
 * Owns one scoped UI per attached device and lets the user switch between them. Attach events from
 * the device manager are filtered and moved onto the UI dispatcher. For each device not seen
 * before, the handler creates a DI scope, claims the device in that scope, resolves the device
 * services and then the DeviceShellViewModel. It keeps the scope so it can be disposed later,
 * names the device, inserts it at its index and selects it. DeviceIndex and ActiveItem carry the
 * selection, and disposal ends the subscription before disposing every device scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using Caliburn.Micro;
using CalreLor.Device.Device;
using CalreLor.Device.Device.Manager;
using CalreLor.Device.Core.Models;
using CalreLor.LuxLogic.Device;
using Microsoft.Extensions.DependencyInjection;

namespace WelmeRix.ViewModels
{
    internal class ShellViewModel : Conductor<IConductActiveItem>.Collection.AllActive, IDisposable
    {
        private readonly IDisposable _deviceAttachedSubscription;

        /// <summary>
        /// Maps each device to the scope that owns its services; an entry is added only on first
        /// attach and removed only on disposal.
        /// </summary>
        private readonly Dictionary<DeviceRef, IServiceScope> _deviceScopes;
        private readonly MultiDeviceNameHandler _multiDeviceNameHandler;

        public ObservableCollection<DeviceShellViewModel> Devices { get; private set; } =
            new ObservableCollection<DeviceShellViewModel>();

        private bool _isDisposed;

        public ShellViewModel(IServiceProvider serviceProvider, IDeviceManager deviceManager)
        {
            _activeItem = null;
            _deviceScopes = new Dictionary<DeviceRef, IServiceScope>();
            _multiDeviceNameHandler = new MultiDeviceNameHandler();

            _deviceAttachedSubscription = deviceManager
                .DeviceAttached
                .Where(deviceMetadata => deviceMetadata.DeviceRef != DeviceRef.None)
                .ObserveOn(Application.Current.Dispatcher) // Ensure thread safety
                .Subscribe(deviceMetadata =>
                {
                    // A device that already has a view model is ignored, so repeated attach events
                    // create no second scope; this also keeps the Dictionary.Add below from
                    // hitting a duplicate key.
                    var deviceShellViewModel = Devices.FirstOrDefault(dvm => dvm.DeviceRef == deviceMetadata.DeviceRef);
                    if (deviceShellViewModel != null) return;
                    var serviceScope = serviceProvider.CreateScope();
                    // The claim is set before anything else is resolved, so the services created
                    // next in this scope are made for this device.
                    serviceScope.ServiceProvider.GetService<IDeviceClaim>().SetClaim(deviceMetadata);
                    // These services need to be created before they are injected into the deviceshellviewmodel
                    serviceScope.ServiceProvider.GetService<CalreLor.Device.Interfaces.IReactiveDevice>();
                    serviceScope.ServiceProvider.GetService<CalreLor.LuxLogic.Experiments.Interfaces.IExperimentManager>();
                    serviceScope.ServiceProvider.GetService<CalreLor.LuxLogic.ServerAccess.Interfaces.IServerWrapperLux>();
                    deviceShellViewModel = serviceScope.ServiceProvider.GetService<DeviceShellViewModel>();
                    _deviceScopes.Add(deviceMetadata.DeviceRef, serviceScope);
                    _multiDeviceNameHandler.AddConnectedDevice(deviceMetadata.DeviceRef);
                    var deviceDisplayModel =
                        _multiDeviceNameHandler.CurrentConnectedDevices.FirstOrDefault(d => d.SerialNumber == deviceMetadata.DeviceRef.Serial);
                    deviceShellViewModel.Name = deviceDisplayModel.DisplayName;
                    //Handle name change.
                    deviceShellViewModel.OnNameChange += _multiDeviceNameHandler.ChangeDeviceName;
                    //Get index of device
                    var deviceIndex = _multiDeviceNameHandler.GetActiveDeviceIndex(deviceMetadata.DeviceRef);
                    //Add to ui
                    ActivateItem(deviceShellViewModel);
                    // The position comes from the name handler, so device order in the combo box
                    // follows its ordering and not the order of arrival.
                    Devices.Insert(deviceIndex, deviceShellViewModel);
                    // ActivateItem has already put it in Items; a second entry would be conducted twice.
                    if (!Items.Contains(deviceShellViewModel)) Items.Add(deviceShellViewModel);
                    // Going through the setter deselects the previous device and selects the new
                    // one. If the index equals the current value, the setter does nothing.
                    DeviceIndex = deviceIndex;
                });

            // Called after the subscription exists, so any attach notifications it raises reach
            // the handler above.
            deviceManager.ForceNotifyDeviceAttached();
        }


        private int _deviceIndex = -1;

        /// <summary>
        /// Select device using combo box.
        /// </summary>
        public int DeviceIndex
        {
            get => _deviceIndex;
            set
            {
                if (_deviceIndex != value)
                {
                    _deviceIndex = value;
                    NotifyOfPropertyChange();
                    // Indexes outside Devices, such as the initial -1, are still stored and
                    // notified but leave the selection as it was.
                    if (value >= 0 && value < Devices.Count)
                    {
                        // The old device is deselected before the new one is selected, so at most
                        // one device is selected at a time.
                        ActiveItem?.Deselect();
                        ActiveItem = Devices[value];
                        ActiveItem.Select();
                    }
                }
            }
        }


        private DeviceShellViewModel _activeItem = null;

        /// <summary>
        /// Sets the current device
        /// </summary>
        public DeviceShellViewModel ActiveItem
        {
            get => _activeItem;
            set
            {
                if (_activeItem != value)
                {
                    // Null is ignored, so once a device is active the setter cannot clear it.
                    if (value != null)
                    {
                        _activeItem = value;
                        NotifyOfPropertyChange();
                    }
                }
            }
        }

        // IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // The subscription is ended first so no new scope can be added while the
                    // scopes are being disposed.
                    _deviceAttachedSubscription.Dispose();
                    // Disposing a scope disposes the services it created for that device.
                    foreach (var kvpair in _deviceScopes) kvpair.Value.Dispose();
                    _deviceScopes.Clear();
                }
                _isDisposed = true;
            }
        }
    }
}
