/*
 * Shows message boxes one at a time and drops any request whose type and text are already waiting
 * or on screen. Errors, warnings and information go through a queue that ProcessQueue drains.
 * Questions skip the queue and are shown at once, but they share the same set of pending keys, so
 * a repeated open question is refused too. Error boxes get a version summary appended and can
 * offer a diagnostics export. Busy text is stored under the lock and announced through
 * BusyMessageChanged.
 */
using WELBETOR.Activation.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace WELBETOR.Activation.Services {
    internal class DefaultNotificationService : INotificationService {
        /// <summary>
        /// Holds requests waiting for their turn; it is only read or changed under _sync.
        /// </summary>
        private readonly Queue<DialogRequest> _queue = new Queue<DialogRequest>();
        /// <summary>
        /// Keys of messages that are queued or on screen. A request whose key is already here is
        /// dropped until its box closes.
        /// </summary>
        private readonly HashSet<string> _pendingMessages = new HashSet<string>();
        private readonly object _sync = new object();

        /// <summary>
        /// MessageBox.Show runs a nested message loop, so a call made while a box is open can reach
        /// ProcessQueue again on the same thread; this flag then leaves the new request queued
        /// instead of opening a second box.
        /// </summary>
        private bool _isShowing;
        private string _busyMessage;

        public event EventHandler<BusyMessageEventArgs> BusyMessageChanged;

        public void ShowError(string message, bool offerDiagnostics = false) {
            // Null or blank text queues nothing, and the same holds for the other Show methods.
            if (string.IsNullOrWhiteSpace(message))
                return;
            Enqueue(new DialogRequest { Message = message, Type = DialogType.Error, OfferDiagnostics = offerDiagnostics });
        }

        public void ShowInformation(string message) {
            if (string.IsNullOrWhiteSpace(message))
                return;
            Enqueue(new DialogRequest { Message = message, Type = DialogType.Information });
        }

        public void ShowWarning(string message) {
            if (string.IsNullOrWhiteSpace(message))
                return;
            Enqueue(new DialogRequest { Message = message, Type = DialogType.Warning });
        }

        /// <summary>
        /// Returns true for Yes and false for No. It returns null for blank text, or when the same
        /// question is already open.
        /// </summary>
        public bool? ShowQuestion(string message, string title = null) {
            if (string.IsNullOrWhiteSpace(message))
                return null;

            var key = DialogKey(message, DialogType.Question);
            lock (_sync) {
                if (!_pendingMessages.Add(key))
                    return null;
            }

            try {
                var owner = GetActiveWindow();
                // The title is taken from the given title, then the owner's title, then the main
                // window's title, and falls back to empty.
                var result = ShowMessageBox(owner, message, title ?? owner?.Title ?? Application.Current?.MainWindow?.Title ?? string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
                return result == MessageBoxResult.Yes;
            } finally {
                lock (_sync) {
                    _pendingMessages.Remove(key);
                }
            }
        }

        public void SetBusy(string message) {
            lock (_sync) {
                _busyMessage = message;
            }

            // The event is raised after the lock is released, so handlers run without holding
            // _sync.
            BusyMessageChanged?.Invoke(this, new BusyMessageEventArgs(message));
        }

        public void ClearBusy() {
            SetBusy(null);
        }

        /// <summary>
        /// Two ShowError("Timeout") calls made before the first box closes produce a single box,
        /// because the second call finds the key "Error:Timeout" already pending.
        /// </summary>
        private void Enqueue(DialogRequest request) {
            var key = DialogKey(request.Message, request.Type);

            lock (_sync) {
                if (!_pendingMessages.Add(key))
                    return;

                _queue.Enqueue(request);
            }

            // This call returns at once if another box is open; that box's ProcessQueue shows this
            // request later.
            ProcessQueue();
        }

        /// <summary>
        /// Takes one request under the lock and shows it outside the lock. In finally, it frees the
        /// key and the flag, then calls itself, so queued boxes follow one another with each one a
        /// call deeper.
        /// </summary>
        private void ProcessQueue() {
            DialogRequest request;

            lock (_sync) {
                if (_isShowing || _queue.Count == 0)
                    return;

                _isShowing = true;
                request = _queue.Dequeue();
            }

            try {
                ShowDialog(request);
            } finally {
                lock (_sync) {
                    // The key is removed only after the box closes, so the same message can be
                    // queued again afterwards.
                    _pendingMessages.Remove(DialogKey(request.Message, request.Type));
                    _isShowing = false;
                }

                ProcessQueue();
            }
        }

        private void ShowDialog(DialogRequest request) {
            var owner = GetActiveWindow();
            var title = owner?.Title ?? Application.Current?.MainWindow?.Title ?? string.Empty;

            switch (request.Type) {
                case DialogType.Error:
                    // Only errors get the version summary; warnings and information are shown
                    // exactly as given.
                    var baseMessage = AppendSummaryInfo(request.Message);
                    if (request.OfferDiagnostics) {
                        // With diagnostics offered, the box becomes Yes/No, and Yes starts the
                        // export with the same owner.
                        var fullMessage = baseMessage + "\n" + Loc.ExportDiagnosticsOffer;
                        var answer = ShowMessageBox(owner, fullMessage, title, MessageBoxButton.YesNo, MessageBoxImage.Error);
                        if (answer == MessageBoxResult.Yes)
                            DiagnosticsExporter.ExportWithPrompt(owner);
                    } else {
                        ShowMessageBox(owner, baseMessage, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    break;
                case DialogType.Warning:
                    ShowMessageBox(owner, request.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case DialogType.Information:
                    ShowMessageBox(owner, request.Message, title, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                // Questions never enter the queue, so nothing reaches this case.
                default:
                    break;
            }
        }

        /// <summary>
        /// Добавляет в конец сообщения об ошибке сводку версий
        /// (Licensing Program, WELBETOR и Guardant Library, если определены).
        /// </summary>
        private static string AppendSummaryInfo(string message) {
            // This keeps one blank line between the message and the summary. "Failed" gets two
            // line breaks added, while "Failed\n" gets one more.
            var result = new System.Text.StringBuilder(message);
            if (!message.EndsWith("\n", StringComparison.Ordinal))
                result.AppendLine();
            result.AppendLine();
            result.Append("Licensing Program Version: ").AppendLine(ContactInfo.GetAssemblyVersion());
            // The WELBETOR line is added only for non-blank text, and the Guardant line only when
            // GetApiVersion returns non-null.
            if (!string.IsNullOrWhiteSpace(ContactInfo.GetCadVersion()))
                result.Append("WELBETOR Version: ").AppendLine(ContactInfo.GetCadVersion());
            var apiVersion = GuardantService.GetApiVersion();
            if (apiVersion != null)
                result.Append("Guardant Library Version: ").AppendLine(apiVersion.ToString());
            return result.ToString();
        }

        /// <summary>
        /// The owner overload of MessageBox.Show throws for a null owner, so without a window the
        /// box is shown unowned.
        /// </summary>
        internal static MessageBoxResult ShowMessageBox(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon) {
            return owner != null ? MessageBox.Show(owner, text, caption, button, icon) : MessageBox.Show(text, caption, button, icon);
        }

        /// <summary>
        /// Picks the first active window of the application, or else its main window. It yields
        /// null when there is no Application.
        /// </summary>
        private static Window GetActiveWindow() {
            return Application.Current?.Windows?.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        }

        /// <summary>
        /// The type is part of the key, so the same text as an error and as a warning gives the
        /// distinct keys "Error:X" and "Warning:X".
        /// </summary>
        private static string DialogKey(string message, DialogType type) {
            return string.Format("{0}:{1}", type, message);
        }

        private class DialogRequest {
            public string Message { get; set; }

            public DialogType Type { get; set; }

            public bool OfferDiagnostics { get; set; }
        }

        private enum DialogType {
            Error,
            Warning,
            Information,
            Question
        }
    }
}
