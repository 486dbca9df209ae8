// Stand-in for the Steam SDK and for the game's bridge to the Steam client, a sign-in service
// that is not here: no Steam client runs on this machine and nobody is signed in.
namespace Steamworks
{
	public struct CSteamID
	{
		public ulong m_SteamID;

		public bool IsValid()
		{
			return m_SteamID != 0;
		}
	}
}

public static class SteamManager
{
	public static bool AppUsesSteam
	{
		get { return false; }
	}

	public static Steamworks.CSteamID GetSteamID()
	{
		return new Steamworks.CSteamID();
	}
}
