/*
 * Names the states in which the main window can be shown.
 */
namespace WELBETOR.Activation {
    public enum MainWindowMode {
        Activation,
        Trial,
        Busy,
        Form,
        Rehost,
        SelectKey,
        ApplyLicense
    }
}
