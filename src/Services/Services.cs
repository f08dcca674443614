/*
 * Holds one shared notification service, created when this class is first used.
 */
using System.Windows;

namespace WELBETOR.Activation.Services {
    internal static class Services {
        public static INotificationService Notifications { get; } = new DefaultNotificationService();
    }
}
