/*
 * Pairs each error kind with the fixed text shown for it in the error bar, plus a Show flag that
 * the bar toggles. Both None and any value without a case get an empty text.
 */
namespace WelmeRix.ViewModels.Errorbar
{
    internal class ErrorMessageToShow
    {
        /// <summary>
        /// The text is chosen once here and never changes afterwards; only Show is mutable.
        /// </summary>
        public ErrorMessageToShow(ErrorMessage message)
        {
            Message = message;
            switch (Message)
            {
                case ErrorMessage.Device:
                    Text = "Please connect the device";
                    break;

                case ErrorMessage.Charger:
                    Text = "Please connect the charger";
                    break;

                case ErrorMessage.Internet:
                    Text = "Internet connection unavailable, check your Wi-Fi, cables or settings";
                    break;

                case ErrorMessage.Sleep:
                    Text = "Warning: prolonged live mode can cause increased temperature";
                    break;

                case ErrorMessage.None:
                    Text = string.Empty;
                    break;

                case ErrorMessage.Server:
                    Text = "We are experiencing server issues. Our team is working on solving them";
                    break;

                case ErrorMessage.FluoPower:
                    Text = "The power cable of the fluorescence led is plugged out. Please plug it in.";
                    break;

                default:
                    Text = string.Empty;
                    break;
            }
        }

        public string Text { get; }

        public ErrorMessage Message { get; }

        /// <summary>
        /// Errorbar toggles this flag and joins the texts of all flagged entries into the banner.
        /// </summary>
        public bool Show { get; set; }
    }
}
