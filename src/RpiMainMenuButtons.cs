/*
 * Declares the states shown for the redeem connection in the main menu, and the three main-menu
 * launch actions.
 */
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.UI;

namespace RepoTwitchIntegration
{
	internal enum RtiRedeemConnectionMenuState
	{
		Connected,
		Connecting,
		Reconnecting,
		WaitingForOAuth,
		Disabled,
		Error,
		Partial,
	}

	internal enum RtiMainMenuLaunchAction
	{
		Singleplayer,
		PrivateGame,
		PublicGame,
	}
}
