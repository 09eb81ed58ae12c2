/*
 * Lets callers start and stop a loading animation while they wait.
 */
namespace WelmeRix.ViewModels.Interfaces
{
    public interface IWaitFeedback
    {
        void StartLoadingAnimation();
        void StopLoadingAnimation();
    }
}
