/*
 * Declares two enumerations: actions, including server responses and timer ticks, and states such
 * as connecting, locked and reconnecting.
 */
namespace norsaRen
{
	public enum Actions
	{
		PendingVisitorsResponse,
		PleaseLoginResponse,
		NotConnectedResponse,
		Disconnect,
		Connect,
		PageReloadTimer,
		Lock,
		Unlock,
		NoConnection,
		CheckDeltaTimer,
		ReconnectTimer,
		OnlineSyncTimer
	}

	public enum States
	{
		Init,
		Connecting,
		Connected,
		WaitingAuth,
		Disconnected,
		ScreenSaver,
		Locked,
		KeyInvalid,
		NONE,
		Reconnecting
	}

}
