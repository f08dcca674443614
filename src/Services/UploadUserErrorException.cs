/*
 * Exception that carries only its message text, adding no other state.
 */
using System;
using System.Windows;

namespace WELBETOR.Activation.Services {
    internal class UploadUserErrorException : Exception {
        public
        UploadUserErrorException(string message)
            : base(message) {
        }
    }
}
