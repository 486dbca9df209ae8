/*
 * Stores bool options in a dictionary and notifies listeners only when ReloadOptions is called.
 * SetOption raises no event, so a change stays unseen by listeners until the next reload.
 */
using System;
using System.Collections.Generic;

public class GameMode
{
	public enum GameDifficulty
	{
		Easy,
		Normal,
		Hard,
	}

	public event Action<GameMode> OptionsReloaded;

	public string LanguageName = "english";
	public GameDifficulty Difficulty = GameDifficulty.Normal;

	private Dictionary<GameOption.BoolOption, bool> m_boolOptions = new Dictionary<GameOption.BoolOption, bool>();

	public bool GetOption(GameOption.BoolOption option)
	{
		bool value;
		// A key that was never set leaves value at its default, false, so that option reads as
		// off.
		m_boolOptions.TryGetValue(option, out value);
		return value;
	}

	public void SetOption(GameOption.BoolOption option, bool value)
	{
		m_boolOptions[option] = value;
	}

	/// <summary>
	/// Tells every listener that the options have been (re)loaded.
	/// </summary>
	public void ReloadOptions()
	{
		if (OptionsReloaded != null)
		{
			OptionsReloaded(this);
		}
	}
}
