/*
 * Conducts one active screen for a device and implements ILuxNavigationService and IWaitFeedback,
 * the interfaces the browser screens use to switch screens and show a spinner. Construction
 * subscribes to the device's state stream to keep IsConnected current, and Dispose ends that
 * subscription. On initialization the shell activates LiveViewModel from the service provider;
 * later navigation resolves screens by type from the same provider, closes the current screen and
 * activates the new one. Name editing keeps a draft in EditableName, which BeginEdit and
 * CancelEdit reset from Name and SaveName commits, raising OnNameChange.
 */
using System;
using Caliburn.Micro;
using CalreLor.Device.Core.Models;
using CalreLor.Device.Device;
using CalreLor.Device.Interfaces;
using WelmeRix.Helpers;
using WelmeRix.ViewModels.Commands;
using WelmeRix.ViewModels.Interfaces;
using Logging.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Management.Instrumentation;
using System.Reactive.Linq;
using System.Windows.Input;

namespace WelmeRix.ViewModels
{
    internal class DeviceShellViewModel :
      Conductor<object>.Collection.OneActive,
      ILuxNavigationService,
      IWaitFeedback,
      IDisposable
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly ILogger _logger;
        private readonly IDisposable _stateSubscription;
        private readonly IReactiveDevice _reactiveDevice;

        private string _name = string.Empty;
        private string _editableName = string.Empty;
        private bool _isEditing = false;
        private bool _isSelected = false;
        private bool _isLoadingSpinnerVisible = false;
        private bool _isConnected = false;
        private bool _isDisposed = false;

        public DeviceShellViewModel(
            IServiceProvider serviceProvider,
            ILogger logger,
            IReactiveDevice reactiveDevice,
            IDeviceClaim deviceClaim)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this._reactiveDevice = reactiveDevice ?? throw new ArgumentNullException(nameof(reactiveDevice));

            // Every state other than Disconnected counts as connected; the subscription is kept so
            // that Dispose can end it.
            this._stateSubscription = reactiveDevice.State.Subscribe(s => this.IsConnected = s != DeviceState.Disconnected);
            // Without a claim the shell uses DeviceRef.None, and OnNameChange then reports that
            // value.
            this.DeviceRef = deviceClaim?.DeviceMetadata.DeviceRef ?? DeviceRef.None;
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (value != _name)
                {
                    _name = value;

                    // Also update the editable name
                    this.EditableName = this._name;
                    // The draft is set first, so its notification fires before the one for Name.
                    NotifyOfPropertyChange(nameof(Name));
                }
            }
        }

        public string EditableName
        {
            get
            {
                return _editableName;
            }
            set
            {
                if (value != _editableName)
                {
                    _editableName = value;
                    NotifyOfPropertyChange(nameof(EditableName));
                }
            }
        }

        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }
            set
            {
                if (value != _isEditing)
                {
                    _isEditing = value;
                    NotifyOfPropertyChange(nameof(IsEditing));
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyOfPropertyChange(nameof(IsSelected));
                }
            }
        }

        public DeviceRef DeviceRef { get; }

        public bool IsConnected
        {
            get
            {
                return this._isConnected;
            }
            set
            {
                if (value != this._isConnected)
                {
                    this._isConnected = value;
                    NotifyOfPropertyChange(nameof(IsConnected));
                }
            }
        }

        public bool IsLoadingSpinnerVisible
        {
            get { return this._isLoadingSpinnerVisible; }
            private set
            {
                if (this._isLoadingSpinnerVisible != value)
                {
                    this._isLoadingSpinnerVisible = value;
                    NotifyOfPropertyChange(nameof(IsLoadingSpinnerVisible));
                }
            }
        }

        public delegate void HandleNameChange(DeviceRef deviceRef, string newName);
        public event HandleNameChange OnNameChange;

        /// <summary>
        /// Each read builds a new GenericCommand; in each, the first lambda returns the bool test
        /// and the second performs the action. Saving needs editing mode and a non-empty draft,
        /// BeginEdit needs editing mode off, and CancelEdit needs it on.
        /// </summary>
        public ICommand SaveNameCommand => new GenericCommand(p => this.IsEditing && !string.IsNullOrEmpty(this.EditableName), p => this.SaveName());
        public ICommand BeginEditCommand => new GenericCommand(p => !this._isEditing, p => this.BeginEdit());
        public ICommand CancelEditCommand => new GenericCommand(p => this._isEditing, p => this.CancelEdit());

        public void NavigateToViewModel<T>() where T : Screen
        {
            // The types must match exactly. Requesting an abstract base such as
            // BrowserViewModelBase never matches the active instance's concrete type, so that
            // request always resolves a screen and switches; requesting the type already shown
            // does nothing.
            if (this.ActiveItem?.GetType() == typeof(T))
            {
                return;
            }

            // Get the service of the right type
            T service = _serviceProvider.GetService<T>();
            if (service == null)
            {
                // Throws when the provider returns no instance for T, instead of activating null.
                throw new InstanceNotFoundException($"Could not find VM instance of type {typeof(T)}");
            }
            NavigateToViewModel(service);
        }

        public void NavigateToViewModel(Screen nextScreen)
        {
            // nextScreen must not be null, since it is dereferenced for logging before anything
            // else.
            this._logger.Info($"Navigating to viewmodel: {nextScreen.DisplayName}");

            // Close the current viewmodel, which will trigger the viewmodel to unsubscribe from the device events.
            (this.ActiveItem as Screen)?.TryClose();

            // Switch to the requested viewmodel.
            this.ActivateItem(nextScreen);

            this._logger.Info($"Navigated to viewmodel: {nextScreen.DisplayName}");
        }

        public void StartLoadingAnimation()
        {
            this.IsLoadingSpinnerVisible = true;
        }

        public void StopLoadingAnimation()
        {
            this.IsLoadingSpinnerVisible = false;
        }

        public void Deselect()
        {
            this.IsSelected = false;
            // Leaving selection drops any unsaved draft and ends editing.
            this.CancelEdit();
        }

        public void Select()
        {
            this.IsSelected = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // The first screen shown is LiveViewModel, the same screen that Cancel and
            // CancelBrowser return to.
            this.ActivateItem(this._serviceProvider.GetService<LiveViewModel>());
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Only the device-state subscription is owned here; the flag makes repeated
                    // Dispose calls do nothing.
                    this._stateSubscription.Dispose();
                }

                _isDisposed = true;
            }
        }

        private void BeginEdit()
        {
            this.EditableName = this.Name;
            // The draft is reset from Name before edit mode starts, so text left from an earlier
            // edit never shows.
            this.IsEditing = true;
        }

        private void CancelEdit()
        {
            this.EditableName = this.Name;
            this.IsEditing = false;
        }

        private void SaveName()
        {
            this.Name = this.EditableName;
            // Raised even when the draft equals the current name. Example: with Name "A" and draft
            // "A", the Name setter changes nothing and sends no notification, yet OnNameChange
            // still gets (DeviceRef, "A"), and editing then ends.
            this.OnNameChange?.Invoke(this.DeviceRef, this.Name);
            this.IsEditing = false;
        }
    }
}
