/*
 * Tracks which error kinds are currently shown and builds the banner text from them. One entry per
 * ErrorMessage value is created when the bar is constructed. Show and Hide flip an entry's flag
 * and call the owner's callback only when the flag actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelmeRix.ViewModels.Errorbar
{
    internal class Errorbar : IDisposable
    {
        private Action _notifyChange;

        public Errorbar(Action notifyChange)
        {
            _notifyChange = notifyChange;
            FillErrorMessageList();
        }

        /// <summary>
        /// Recomputed on every read, in enum order, with two spaces after each text: showing Device
        /// and Charger gives "Please connect the device  Please connect the charger  ".
        /// </summary>
        public string Text => _messages.Where(e => e.Show).Aggregate(string.Empty, (current, e) => current + e.Text + "  ");

        /// <summary>
        /// Stays false when nothing is shown, and also when only entries with empty text, such as
        /// None, are shown.
        /// </summary>
        public bool IsVisible => !string.IsNullOrEmpty(Text);

        private readonly List<ErrorMessageToShow> _messages = new List<ErrorMessageToShow>();

        public void SetVisibility(ErrorMessage message, bool visible)
        {
            foreach (var item in _messages)
            {
                if (item.Message == message)
                {
                    // Returns without calling back when the flag already matches, so repeated Show
                    // calls cause a single notification.
                    if (item.Show == visible) return;
                    item.Show = visible;
                    _notifyChange?.Invoke();
                    return;
                }
            }
        }

        public void Show(ErrorMessage message)
        {
            SetVisibility(message, true);
        }

        public void Hide(ErrorMessage message)
        {
            SetVisibility(message, false);
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After disposal the callback is gone, so later visibility changes are recorded
                // but not reported.
                _notifyChange = null;
            }
        }

        #endregion

        private void FillErrorMessageList()
        {
            foreach (var message in Enum.GetValues(typeof(ErrorMessage)))
            {
                _messages.Add(new ErrorMessageToShow((ErrorMessage)message));
            }
        }
    }
}
