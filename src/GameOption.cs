/// <summary>
/// The two keys for GameMode's bool options, which the tests set together as analytics consent.
/// </summary>
public static class GameOption
{
	public enum BoolOption
	{
		ANALYTICS_MESSAGE_SHOWN,
		ANALYTICS_ENABLED,
	}
}
