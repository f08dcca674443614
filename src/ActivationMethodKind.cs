/*
 * Names the three activation methods the program can choose between.
 */
namespace WELBETOR.Activation {
    public enum ActivationMethodKind {
        Online,
        Rehost,
        Offline
    }
}
