/*
 * Carries the new busy text to handlers; ClearBusy sends null here.
 */
using System;
using System.Windows;

namespace WELBETOR.Activation.Services {
    internal class BusyMessageEventArgs : EventArgs {
        public BusyMessageEventArgs(string message) {
            Message = message;
        }

        public string Message { get; }
    }
}
