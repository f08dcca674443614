namespace WELBETOR
{
namespace Activation
{
/// <summary>
/// Edition flags that Program sets from its arguments before any window is shown.
/// </summary>
internal static class CurrentThreadCountrySpecifics
{
	/// <summary>
	/// True when the host passed "welbetor" as the eighth argument; hides the documentation and
	/// key details links and wraps the resources.
	/// </summary>
	public static bool IsWelbeTor { get; set; }

	/// <summary>
	/// Nothing sets it, so it stays false and Program keeps its normal trial handling.
	/// </summary>
	public static bool IsTrialDisabled { get; }
}

}
}
