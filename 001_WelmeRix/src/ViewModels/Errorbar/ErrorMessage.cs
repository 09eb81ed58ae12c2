/*
 * Enumerates the error kinds the error bar can show, plus None.
 */
namespace WelmeRix.ViewModels.Errorbar
{
    internal enum ErrorMessage
    {
        Device,
        Charger,
        Internet,
        Server,
        Sleep,
        FluoPower,
        None
    }
}
