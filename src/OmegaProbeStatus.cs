/*
 * Four outcome values, implicitly numbered 0 to 3 in declaration order.
 */
namespace WellaZa
{
	internal enum OmegaProbeStatus
	{
		Ok,
		InvalidUser,
		OmegaRunning,
		Error,
	}
}
