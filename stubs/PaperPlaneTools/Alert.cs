// Stand-in for the PaperPlaneTools native dialog plugin (Alert: the device's own dialog box). Nothing is
// drawn: Show records the dialog in Alert.Shown, and a test may press its buttons. Not the maker's code;
// written from the calls src/ makes.
using System;
using System.Collections.Generic;

namespace PaperPlaneTools
{
    public class Alert
    {
        /// <summary>Stand-in only: every dialog shown, oldest first.</summary>
        public static readonly List<Alert> Shown = new List<Alert>();
        public static Alert Last => Shown.Count > 0 ? Shown[Shown.Count - 1] : null;

        public string Title { get; }
        public string Message { get; }
        public string PositiveText { get; private set; }
        public string NegativeText { get; private set; }
        public bool IsShown { get; private set; }
        Action positive, negative;

        public Alert(string title, string message) { Title = title; Message = message; }

        public Alert SetPositiveButton(string text, Action action) { PositiveText = text; positive = action; return this; }
        public Alert SetNegativeButton(string text, Action action) { NegativeText = text; negative = action; return this; }
        public Alert Show() { IsShown = true; Shown.Add(this); return this; }

        /// <summary>Stand-in only: the user presses a button; the dialog closes and that button's action runs.</summary>
        public void PressPositive() => Press(positive);
        public void PressNegative() => Press(negative);
        void Press(Action action)
        {
            if (!IsShown) throw new InvalidOperationException("the dialog is not shown");
            IsShown = false;
            action?.Invoke();
        }
    }
}
