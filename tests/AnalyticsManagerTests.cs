/*
 * Tests drive AnalyticsManager against a fake collector. xunit builds a fresh instance per test:
 * the constructor opens a loopback listener on a free port, points a new manager at it and turns
 * consent on, and Dispose destroys the manager and stops the listener. Each test calls the
 * manager, then Received destroys it so its connection ends, and parses the newline-separated
 * entries it wrote. The assertions fix event ids, field names and values, and which calls must
 * send nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

using UnityEngine;
using Xunit;

// One class, so xunit runs these one at a time: GameState.Option and Instance are static.
public class AnalyticsManagerTests : IDisposable
{
	/// <summary>
	/// Port 0 lets the system pick a free port. That port is known only after Start, so the
	/// constructor reads LocalEndpoint afterwards.
	/// </summary>
	private TcpListener m_collector = new TcpListener(IPAddress.Loopback, 0);
	/// <summary>
	/// Created per test. The previous test's Dispose destroyed its manager, which the stub removes
	/// from its live objects, so FindObjectOfType sees no manager left from an earlier test.
	/// </summary>
	private AnalyticsManager m_manager = new AnalyticsManager();
	private Guid m_player = Guid.NewGuid();
	/// <summary>
	/// The CombatEvents test reads back its z, 3, as AttackerPosZ.
	/// </summary>
	private Vector3 m_here = new Vector3(1, 2, 3);

	public AnalyticsManagerTests()
	{
		m_collector.Start();
		m_manager.ConnectionIpAddress = "127.0.0.1";
		m_manager.ConnectionPort = ((IPEndPoint)m_collector.LocalEndpoint).Port;
		// Consent is on by default. Tests that need it off call Consent again before Start.
		Consent(true, true);
	}

	public void Dispose()
	{
		// Received may already have destroyed it. In the stub a second Destroy returns at once,
		// because a destroyed object compares equal to null.
		UnityEngine.Object.Destroy(m_manager);
		m_collector.Stop();
	}

	/// <summary>
	/// Writes the static options that every test shares, so a value set here stays until the next
	/// constructor resets it.
	/// </summary>
	private static void Consent(bool asked, bool enabled)
	{
		GameState.Option.SetOption(GameOption.BoolOption.ANALYTICS_MESSAGE_SHOWN, asked);
		GameState.Option.SetOption(GameOption.BoolOption.ANALYTICS_ENABLED, enabled);
	}

	/// <summary>
	/// Leaves three entries ahead of any later event: ApplicationSessionBegin (19),
	/// GameSessionBegin (16) and MapEnter (3). That is why tests skip them with GetRange(3, …) or
	/// index from 3.
	/// </summary>
	private AnalyticsManager StartInGame()
	{
		m_manager.SendMessage("Start");
		m_manager.GameSessionBegin(m_player, true, false);
		m_manager.MapEnter(Guid.NewGuid(), "Village");
		return m_manager;
	}

	// Destroys the component, which closes its connection, then reads every entry the collector
	// received: the records, with the tag and time checked, and their ids.
	private List<JsonElement> Received()
	{
		// Destroy must come first. The end of the stream is what makes ReadLine return null;
		// without it the read would wait out ReceiveTimeout and throw.
		UnityEngine.Object.Destroy(m_manager);
		List<JsonElement> records = new List<JsonElement>();
		// No pending connection means the manager never sent anything, as in the no-connector and
		// no-consent tests, so there is nothing to read.
		if (!m_collector.Pending())
		{
			return records;
		}
		using TcpClient client = m_collector.AcceptTcpClient();
		// Only the first connection is accepted and read. The five-second timeout makes a stream
		// left open fail the test instead of hanging it.
		client.ReceiveTimeout = 5000;
		StreamReader reader = new StreamReader(client.GetStream());
		for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
		{
			// Each line is one entry: an array of tag, Unix time in seconds and the record object.
			JsonElement entry = JsonDocument.Parse(line).RootElement;
			Assert.Equal("trenton.telemetry.live", entry[0].GetString());
			// The time must fall within the last 60 seconds, judged by the clock at read time.
			Assert.InRange(entry[1].GetInt64(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
			Assert.Equal(9, entry[2].GetProperty("Version").GetInt32());
			records.Add(entry[2]);
		}
		return records;
	}

	private static string Str(JsonElement record, string name)
	{
		return record.GetProperty(name).GetString();
	}

	private static long Int(JsonElement record, string name)
	{
		return record.GetProperty(name).GetInt64();
	}

	private static void AssertEvent(JsonElement record, int id, string name)
	{
		Assert.Equal(id, Int(record, "ID"));
		Assert.Equal(name, Str(record, "Name"));
	}

	private static void AssertEvents(List<JsonElement> records, params int[] ids)
	{
		// Compares the whole id sequence in order, so any extra, missing or reordered event fails.
		Assert.Equal(ids, records.ConvertAll(r => (int)Int(r, "ID")));
	}

	/// <summary>
	/// Start alone must open the connection at once and send just ApplicationSessionBegin (19).
	/// </summary>
	[Fact]
	public void StartConnectsOnFirstSendAndDestroyShutsDownAndUnsubscribes()
	{
		m_manager.SendMessage("Start");
		Assert.True(m_collector.Pending());

		AssertEvents(Received(), 19);
		// Still subscribed, the reload would reach a destroyed component through a null Instance.
		GameState.Option.ReloadOptions();
		// Received already accepted the first connection, so a pending one now would be a new
		// connection made after destruction.
		Assert.False(m_collector.Pending());
	}

	/// <summary>
	/// An empty address or a port of 0 must leave the manager without a connection, yet every call
	/// must still return without throwing.
	/// </summary>
	[Theory]
	[InlineData("", 24224)]
	[InlineData("127.0.0.1", 0)]
	public void NoConnectorWithoutAddressOrPortAndCallsStillReturn(string address, int port)
	{
		m_manager.ConnectionIpAddress = address;
		m_manager.ConnectionPort = port;
		StartInGame().ApplicationSessionEnd(true);
		Assert.Empty(Received());
	}

	/// <summary>
	/// With either option off nothing is sent, and calls made then are dropped, not queued. Once
	/// both are on, the two reloads must yield exactly one ApplicationSessionBegin, with no game
	/// session, map or quest record.
	/// </summary>
	[Theory]
	[InlineData(false, true)]
	[InlineData(true, false)]
	public void ConsentSendsNothingUntilBothOptionsAreOnThenReloadOpensOneSession(bool asked, bool enabled)
	{
		Consent(asked, enabled);
		StartInGame().QuestUpdated("a.quest", "Started");
		Assert.False(m_collector.Pending());

		// Setting the options sends nothing by itself; the reload is what lets the manager open
		// the session.
		Consent(true, true);
		GameState.Option.ReloadOptions();
		GameState.Option.ReloadOptions();
		List<JsonElement> records = Received();
		AssertEvents(records, 19);
		Assert.False(records[0].TryGetProperty("QuestName", out _));
	}

	[Fact]
	public void ApplicationSessionBeginAndEnd()
	{
		m_manager.SendMessage("Start");
		m_manager.ApplicationSessionEnd(true);

		List<JsonElement> records = Received();
		AssertEvent(records[0], 19, "ApplicationSessionBegin");
		// Both records must carry the same session guid, and it must not be empty.
		Guid session = Guid.Parse(Str(records[0], "ApplicationSessionGuid"));
		Assert.NotEqual(Guid.Empty, session);
		// The stub SteamManager returns a default CSteamID, whose id is 0.
		Assert.Equal("0", Str(records[0], "SteamId"));
		// Only required to be non-empty, since the value depends on the machine.
		Assert.NotEmpty(Str(records[0], "MACAddress"));
		Assert.Equal(ProductConfiguration.GetVersion(), Str(records[0], "BuildVersion"));
		// The three-letter ISO language name of the current culture, such as eng for an English
		// culture.
		Assert.Equal(CultureInfo.CurrentCulture.ThreeLetterISOLanguageName, Str(records[0], "SystemLocale"));
		Assert.Equal(GameState.Option.LanguageName, Str(records[0], "Language"));
		AssertEvent(records[1], 20, "ApplicationSessionEnd");
		Assert.Equal(session.ToString(), Str(records[1], "ApplicationSessionGuid"));
		// ApplicationSessionEnd(true) must give this end code.
		Assert.Equal("frontend exit", Str(records[1], "EndCode"));
	}

	[Fact]
	public void GameSessionBeginAndEnd()
	{
		m_manager.SendMessage("Start");
		m_manager.GameSessionBegin(m_player, false, true);
		m_manager.GameSessionEnd(false);

		List<JsonElement> records = Received();
		AssertEvent(records[1], 16, "GameSessionBegin");
		// The game session record must repeat the application session's guid.
		Assert.Equal(Str(records[0], "ApplicationSessionGuid"), Str(records[1], "ApplicationSessionGuid"));
		Assert.Equal(m_player.ToString(), Str(records[1], "PlayerGuid"));
		// GameSessionBegin(player, false, true) must give NewGame 0 and LoadGame 1, sent as
		// integers. ReloadGame is 0 because this is the first game session.
		Assert.Equal(0, Int(records[1], "NewGame"));
		Assert.Equal(1, Int(records[1], "LoadGame"));
		Assert.Equal(0, Int(records[1], "ReloadGame"));
		Assert.Equal(GameState.Option.Difficulty.ToString(), Str(records[1], "Difficulty"));
		AssertEvent(records[2], 17, "GameSessionEnd");
		Assert.Equal(Str(records[1], "GameSessionGuid"), Str(records[2], "GameSessionGuid"));
		// GameSessionEnd(false) must give this end code.
		Assert.Equal("loadgame exit", Str(records[2], "EndCode"));
	}

	/// <summary>
	/// Trace: Start with consent off opens no application session, so the first begin and end are
	/// dropped even after consent turns on. The explicit ApplicationSessionBegin then sends 19 and
	/// the next begin sends 16. The second begin is ignored while a session is open, the first end
	/// sends 17, and the second end has no session to close.
	/// </summary>
	[Fact]
	public void GameSessionNeedsAnApplicationSessionAndOneBeginBeforeItsEnd()
	{
		Consent(false, false);
		m_manager.SendMessage("Start");
		Consent(true, true);
		m_manager.GameSessionBegin(m_player, true, false);
		m_manager.GameSessionEnd(true);
		m_manager.ApplicationSessionBegin();
		m_manager.GameSessionBegin(m_player, true, false);
		m_manager.GameSessionBegin(Guid.NewGuid(), true, false);
		m_manager.GameSessionEnd(true);
		m_manager.GameSessionEnd(true);

		AssertEvents(Received(), 19, 16, 17);
	}

	/// <summary>
	/// ReloadGame must read 0, 1, 0. A second load of the same player within one application
	/// session counts as a reload, and a new application session resets that.
	/// </summary>
	[Fact]
	public void ReloadGameOnlyForTheSamePlayerWithinAnApplicationSession()
	{
		m_manager.SendMessage("Start");
		m_manager.GameSessionBegin(m_player, false, true);
		m_manager.GameSessionEnd(false);
		m_manager.GameSessionBegin(m_player, false, true);
		m_manager.GameSessionEnd(false);
		m_manager.ApplicationSessionEnd(false);
		m_manager.ApplicationSessionBegin();
		m_manager.GameSessionBegin(m_player, false, true);

		List<JsonElement> begins = Received().FindAll(r => Int(r, "ID") == 16);
		Assert.Equal(new long[] { 0, 1, 0 }, begins.ConvertAll(r => Int(r, "ReloadGame")));
	}

	/// <summary>
	/// MapExit must report the name stored at MapEnter, Village, not its own argument. After the
	/// exit, a later event carries an empty map name.
	/// </summary>
	[Fact]
	public void MapExitSendsTheStoredNameAndLaterEventsAnEmptyOne()
	{
		StartInGame().MapExit(Guid.NewGuid(), "Elsewhere");
		m_manager.PartyDeath(false);

		List<JsonElement> records = Received();
		AssertEvent(records[2], 3, "MapEnter");
		Assert.Equal("Village", Str(records[2], "MapName"));
		Assert.Equal(m_player.ToString(), Str(records[2], "PlayerGuid"));
		AssertEvent(records[3], 4, "MapExit");
		Assert.Equal("Village", Str(records[3], "MapName"));
		Assert.Equal("", Str(records[4], "MapName"));
	}

	/// <summary>
	/// Index 0 here is the fourth entry, after the three from StartInGame. Names lose their (Clone)
	/// suffix, counts start at 1, a true fatal flag becomes 1, and the combat status goes out as
	/// its enum name.
	/// </summary>
	[Fact]
	public void CombatEvents()
	{
		AttackBase attack = new AttackBase();
		attack.name = "Sword(Clone)";
		Guid target = Guid.NewGuid();
		StartInGame().CharacterAttack(m_player, "Hero", m_here, attack);
		m_manager.CharacterReceiveDamage(target, "Wolf(Clone)", m_here, 7.5f);
		m_manager.CharacterReceiveInjury(target, 2, true);
		m_manager.CombatAbilityUsed(m_player, "Hero(Clone)", "Heal(Clone)", m_here);
		m_manager.CombatStatusChanged(AnalyticsManager.ECombatStatus.CombatEnd);
		m_manager.CombatStatusPauseChanged();

		List<JsonElement> records = Received().GetRange(3, 6);
		AssertEvent(records[0], 18, "CharacterAttack");
		Assert.Equal("Sword", Str(records[0], "AttackName"));
		Assert.Equal(1, Int(records[0], "AttackCount"));
		// Positions go out as numbers; 3 is the z of m_here.
		Assert.Equal(3, records[0].GetProperty("AttackerPosZ").GetDouble());
		AssertEvent(records[1], 22, "CharacterDamaged");
		Assert.Equal("Wolf", Str(records[1], "TargetName"));
		Assert.Equal(1, Int(records[1], "DamageCount"));
		// The float 7.5 must arrive unchanged, since it is exact in both float and double.
		Assert.Equal(7.5, records[1].GetProperty("DamageAmount").GetDouble());
		AssertEvent(records[2], 23, "CharacterReceiveInjury");
		Assert.Equal(2, Int(records[2], "InjuryCount"));
		Assert.Equal(1, Int(records[2], "FatalInjury"));
		AssertEvent(records[3], 24, "CombatAbilityUsed");
		Assert.Equal("Heal", Str(records[3], "AbilityName"));
		Assert.Equal("Hero", Str(records[3], "AbilityUserName"));
		AssertEvent(records[4], 25, "CombatStatusChanged");
		Assert.Equal("CombatEnd", Str(records[4], "CombatStatus"));
		AssertEvent(records[5], 26, "CombatStatusPauseChanged");
		// The pause record carries the current map name.
		Assert.Equal("Village", Str(records[5], "MapName"));
	}

	/// <summary>
	/// Expected counts are 1, 2, 1, 1, 1. The two attacks count 1 and 2 and the damage has its own
	/// 1; after the new game session both counters restart at 1.
	/// </summary>
	[Fact]
	public void AttackAndDamageCountsStartAtOneInEachGameSession()
	{
		AttackBase attack = new AttackBase();
		attack.name = "Sword";
		StartInGame().CharacterAttack(m_player, "Hero", m_here, attack);
		m_manager.CharacterAttack(m_player, "Hero", m_here, attack);
		m_manager.CharacterReceiveDamage(m_player, "Hero", m_here, 1);
		m_manager.GameSessionEnd(false);
		m_manager.GameSessionBegin(m_player, false, false);
		m_manager.CharacterAttack(m_player, "Hero", m_here, attack);
		m_manager.CharacterReceiveDamage(m_player, "Hero", m_here, 1);

		// Keeps only records that have a count field. ID 18 (CharacterAttack) selects AttackCount,
		// and any other ID selects DamageCount.
		List<JsonElement> counts = Received().FindAll(r => r.TryGetProperty("AttackCount", out _) || r.TryGetProperty("DamageCount", out _));
		Assert.Equal(new long[] { 1, 2, 1, 1, 1 }, counts.ConvertAll(r => Int(r, Int(r, "ID") == 18 ? "AttackCount" : "DamageCount")));
	}

	/// <summary>
	/// Expected trace: neither (3,0,3) nor the high (0,50,0) is sent, and (3,0,4) is. From there,
	/// (4,0,5) is a squared ground distance of 2 and (6,0,7) is 18, both under 25, so they are not
	/// sent. (7,0,8) is 32 and is sent, so distance counts from the last sent position, not the
	/// last reported one.
	/// </summary>
	[Fact]
	public void PlayerMovedOnlyPastFiveUnitsOnTheGroundFromTheLastSentPosition()
	{
		StartInGame().PlayerMoved(new Vector3(3, 0, 3));
		m_manager.PlayerMoved(new Vector3(0, 50, 0));
		m_manager.PlayerMoved(new Vector3(3, 0, 4));
		m_manager.PlayerMoved(new Vector3(4, 0, 5));
		m_manager.PlayerMoved(new Vector3(6, 0, 7));
		m_manager.PlayerMoved(new Vector3(7, 0, 8));

		List<JsonElement> moves = Received().GetRange(3, 2);
		AssertEvent(moves[0], 27, "PlayerMoved");
		Assert.Equal(new[] { 3.0, 0, 4 }, new[] { moves[0].GetProperty("PlayerPosX").GetDouble(), moves[0].GetProperty("PlayerPosY").GetDouble(), moves[0].GetProperty("PlayerPosZ").GetDouble() });
		Assert.Equal(8, moves[1].GetProperty("PlayerPosZ").GetDouble());
	}

	/// <summary>
	/// CreatePlayer for a guid other than the session's player, and both calls with null stats,
	/// must send nothing, leaving ids 19, 16, 3, 5, 6. Race was never set, so it goes out as Human,
	/// the enum default, and the party-member record has no Class field.
	/// </summary>
	[Fact]
	public void CharacterCreationOnlyForTheCurrentPlayer()
	{
		CharacterStats stats = new CharacterStats();
		stats.CharacterClass = CharacterStats.Class.Wizard;
		stats.Gender = CharacterStats.Sex.Female;
		stats.BaseMight = 10;
		stats.BaseResolve = 15;
		StartInGame().CreatePlayer(Guid.NewGuid(), stats);
		m_manager.CreatePlayer(m_player, null);
		m_manager.CreatePartyMember(null);
		m_manager.CreatePlayer(m_player, stats);
		m_manager.CreatePartyMember(stats);

		List<JsonElement> records = Received();
		AssertEvents(records, 19, 16, 3, 5, 6);
		AssertEvent(records[3], 5, "CreatePlayer");
		Assert.Equal("Wizard", Str(records[3], "Class"));
		Assert.Equal("Female", Str(records[3], "Gender"));
		Assert.Equal(10, Int(records[3], "Might"));
		Assert.Equal(15, Int(records[3], "Resolve"));
		AssertEvent(records[4], 6, "CreatePartyMember");
		Assert.Equal("Human", Str(records[4], "Race"));
		Assert.False(records[4].TryGetProperty("Class", out _));
	}

	/// <summary>
	/// Index 0 is the fourth entry. Names lose (Clone), player records carry the session's player
	/// guid alongside the character guid passed in, and the party death record carries the map
	/// name.
	/// </summary>
	[Fact]
	public void DownsAndDeaths()
	{
		Guid wolf = Guid.NewGuid(), hero = Guid.NewGuid();
		Vector3 there = new Vector3(4, 5, 6);
		StartInGame().PlayerUnconscious(hero, "Hero(Clone)", m_here, wolf, "Wolf(Clone)", there);
		m_manager.PartyMemberUnconscious(wolf, "Aide(Clone)", m_here, wolf, "Wolf", there);
		m_manager.PlayerDeath(hero, "Hero", m_here, wolf, "Wolf", there);
		m_manager.PartyMemberDeath(wolf, "Aide", m_here, wolf, "Wolf", there);
		m_manager.KillCreature(wolf, "Wolf(Clone)", there, m_player, "Hero(Clone)", m_here);
		m_manager.PartyDeath(true);

		List<JsonElement> records = Received().GetRange(3, 6);
		AssertEvent(records[0], 7, "PlayerUnconcious");
		Assert.Equal("Hero", Str(records[0], "PlayerName"));
		Assert.Equal("Wolf", Str(records[0], "KillerName"));
		// 6 is the z of there, (4,5,6), the killer's position.
		Assert.Equal(6, records[0].GetProperty("KillerPosZ").GetDouble());
		AssertEvent(records[1], 8, "PartyMemberUnconcious");
		Assert.Equal("Aide", Str(records[1], "PartyMemberName"));
		AssertEvent(records[2], 9, "PlayerDeath");
		foreach (JsonElement record in new[] { records[0], records[2] })
		{
			Assert.Equal(m_player.ToString(), Str(record, "PlayerGuid"));
			Assert.Equal(hero.ToString(), Str(record, "PlayerCharacterGuid"));
		}
		AssertEvent(records[3], 10, "PartyMemberDeath");
		Assert.Equal(wolf.ToString(), Str(records[3], "KillerGuid"));
		AssertEvent(records[4], 11, "KillCreature");
		// In KillCreature the first name is the creature and the second is the killer.
		Assert.Equal("Wolf", Str(records[4], "CreatureName"));
		Assert.Equal("Hero", Str(records[4], "KillerName"));
		AssertEvent(records[5], 15, "PartyDeath");
		Assert.Equal("Village", Str(records[5], "MapName"));
	}

	/// <summary>
	/// The quest path loses its folder and extension: quests/a.quest gives a.
	/// </summary>
	[Fact]
	public void QuestUpdatedSendsTheBareQuestName()
	{
		StartInGame().QuestUpdated("quests/a.quest", "Completed");

		List<JsonElement> records = Received();
		AssertEvent(records[3], 21, "QuestUpdated");
		Assert.Equal("a", Str(records[3], "QuestName"));
		Assert.Equal("Completed", Str(records[3], "QuestState"));
	}

	/// <summary>
	/// Instance must be this test's manager, and it must compare equal to null once destroyed.
	/// </summary>
	[Fact]
	public void InstanceFindsTheLiveComponent()
	{
		Assert.Same(m_manager, AnalyticsManager.Instance);
		UnityEngine.Object.Destroy(m_manager);
		// Written with == so that the stub's operator counts a destroyed object as null;
		// Assert.Null would compare the plain reference.
		Assert.True(AnalyticsManager.Instance == null);
	}
}
