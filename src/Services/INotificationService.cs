/*
 * Declares what callers need for user dialogs and busy text. ShowQuestion's nullable result lets
 * an implementation report that no answer was obtained.
 */
using System;

namespace WELBETOR.Activation.Services {
    internal interface INotificationService {
        void ShowError(string message, bool offerDiagnostics = false);

        void ShowInformation(string message);

        void ShowWarning(string message);

        bool? ShowQuestion(string message, string title = null);

        void SetBusy(string message);

        void ClearBusy();

        event EventHandler<BusyMessageEventArgs> BusyMessageChanged;
    }
}
