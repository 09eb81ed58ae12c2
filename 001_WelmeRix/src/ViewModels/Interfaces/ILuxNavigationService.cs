/*
 * Navigates between Caliburn.Micro screens, either by screen type or with an existing screen
 * instance.
 */
using Caliburn.Micro;

namespace WelmeRix.ViewModels.Interfaces
{
    public interface ILuxNavigationService
    {
        void NavigateToViewModel<T>() where T : Caliburn.Micro.Screen;
        void NavigateToViewModel(Screen nextScreen);
    }
}
