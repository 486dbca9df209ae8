// The start. Unity is not here, so this program does the engine's part: it creates the
// AnalyticsManager, points it at the collector given as arguments (host and port), gives consent,
// sends Start, plays a short game through AnalyticsManager.Instance and destroys the component.
using System;

using UnityEngine;

public static class Program
{
	/// <summary>
	/// Expects two arguments, the collector's address and port. A missing one throws
	/// IndexOutOfRangeException, and a port that is not an integer makes int.Parse throw
	/// FormatException.
	/// </summary>
	public static void Main(string[] args)
	{
		AnalyticsManager manager = new AnalyticsManager();
		manager.ConnectionIpAddress = args[0];
		manager.ConnectionPort = int.Parse(args[1]);

		// Both options are set before Start, because the tests expect nothing to be sent unless
		// both are true when the session opens.
		GameState.Option.SetOption(GameOption.BoolOption.ANALYTICS_MESSAGE_SHOWN, true);
		GameState.Option.SetOption(GameOption.BoolOption.ANALYTICS_ENABLED, true);
		// In the stub, SendMessage finds Start by reflection, private methods included; the tests
		// expect this call to connect and send ApplicationSessionBegin.
		manager.SendMessage("Start");

		// The tests check that this is the same object as manager while it is live.
		AnalyticsManager analytics = AnalyticsManager.Instance;
		Guid player = Guid.NewGuid();
		Guid companion = Guid.NewGuid();
		Guid wolf = Guid.NewGuid();
		Guid map = Guid.NewGuid();
		Vector3 here = new Vector3(3, 0, 4);
		Vector3 there = new Vector3(5, 0, 6);

		CharacterStats stats = new CharacterStats();
		stats.CharacterClass = CharacterStats.Class.Wizard;
		stats.CharacterRace = CharacterStats.Race.Elf;
		stats.BaseMight = 10;
		stats.BaseConstitution = 12;
		stats.BaseDexterity = 14;
		stats.BasePerception = 11;
		stats.BaseIntellect = 18;
		stats.BaseResolve = 13;
		AttackBase attack = new AttackBase();
		// The tests expect the (Clone) suffix to be removed from sent names, so this goes out as
		// Fireball.
		attack.name = "Fireball(Clone)";

		// The game session and map come first; the tests show later records carrying the player
		// and the map name.
		analytics.GameSessionBegin(player, true, false);
		analytics.CreatePlayer(player, stats);
		analytics.CreatePartyMember(stats);
		analytics.MapEnter(map, "Village");
		analytics.QuestUpdated("quests/lost_ring.quest", "Started");
		analytics.PlayerMoved(here);
		analytics.CombatStatusChanged(AnalyticsManager.ECombatStatus.CombatStart);
		analytics.CharacterAttack(player, "Hero", here, attack);
		analytics.CombatAbilityUsed(companion, "Companion(Clone)", "Heal", here);
		analytics.CharacterReceiveDamage(player, "Hero", here, 7.5f);
		analytics.CharacterReceiveInjury(player, 1, false);
		analytics.CombatStatusPauseChanged();
		analytics.PartyMemberUnconscious(companion, "Companion(Clone)", here, wolf, "Wolf(Clone)", there);
		analytics.PartyMemberDeath(companion, "Companion(Clone)", here, wolf, "Wolf(Clone)", there);
		analytics.PlayerUnconscious(player, "Hero", here, wolf, "Wolf(Clone)", there);
		analytics.PlayerDeath(player, "Hero", here, wolf, "Wolf(Clone)", there);
		analytics.PartyDeath(true);
		analytics.KillCreature(wolf, "Wolf(Clone)", there, player, "Hero", here);
		analytics.CombatStatusChanged(AnalyticsManager.ECombatStatus.CombatEnd);
		analytics.MapExit(map, "Village");
		analytics.GameSessionEnd(false);
		analytics.ApplicationSessionEnd(true);

		// The stub's Destroy runs OnDestroy through SendMessage, and the tests expect that to
		// close the connection.
		UnityEngine.Object.Destroy(manager);
	}
}
