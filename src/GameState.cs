/// <summary>
/// One GameMode shared process-wide, so its options persist across calls and tests.
/// </summary>
public static class GameState
{
	public static GameMode Option = new GameMode();
}
