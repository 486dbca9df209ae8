/*
 * Collects gameplay telemetry and forwards it as named, versioned records through a
 * FluentdConnector, but only while the player has seen the analytics prompt and left analytics
 * enabled. The class is a Unity component reached through a lazily cached static Instance. It
 * builds the connector in Start, opens an application session when the options allow, and tears
 * the connector down in OnDestroy. Sessions nest: an application session GUID must exist before a
 * game session starts, and map and combat events attach the current game session, player GUID and
 * map name held in fields. Every event method fills one shared TeleMsg through the Add helpers and
 * hands it to SendMessageRequest, which sends or discards it and then clears it for the next
 * event.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using UnityEngine;

using Steamworks;
using FluentdNetIO;
using OEICommon;

public class AnalyticsManager : MonoBehaviour
{
	/// <summary>
	/// Null until CreateConnector succeeds, and null again after Shutdown; SendMessageRequest drops
	/// every message while it is null.
	/// </summary>
	private FluentdConnector mConnection = null;
	/// <summary>
	/// Cache for the Instance getter, filled on first access by a scene search.
	/// </summary>
	private static AnalyticsManager s_instance = null;
	/// <summary>
	/// Running counts sent as AttackCount and DamageCount. They count calls since the last
	/// GameSessionEnd, which resets both to zero, and they rise even when the message is not sent.
	/// </summary>
	private int m_characterAttackCount = 0;
	private int m_characterDamageCount = 0;

	/// <summary>
	/// Connection settings copied into the ConnectorConfig by CreateConnector. An empty address or
	/// a port of zero makes it skip creating the connector, and changes made after creation have no
	/// effect on an existing connector.
	/// </summary>
	public string ConnectionIpAddress = "telemetry.studio.example";
	public int ConnectionPort = 25055;
	public string HostName = "telemetry.studio.example";
	public string ConnectionTableTag = "trenton.telemetry.live";
	/// <summary>
	/// Relative to Application.streamingAssetsPath; CreateConnector joins the two with
	/// Path.Combine.
	/// </summary>
	public string ConnectionCertificatePath = "Plugins/Certificates/cert.cer";

	private const int MaxMessageNodes = 50;
	/// <summary>
	/// Squared threshold for PlayerMoved, so a move must cover at least 5 units from the last
	/// reported position, as measured by GameUtilities.V3SqrDistance2D, to be sent.
	/// </summary>
	private const float MinMovementDistSq = 25.0f;

	/// <summary>
	/// Stamped into the Version field of every message, next to the numeric ID.
	/// </summary>
	private static uint VERSION = 9;

	/// <summary>
	/// Each value, cast to uint, becomes a message ID, and its member name, via ToString, becomes
	/// the message Name, so renaming or renumbering a member changes what the receiving side sees.
	/// </summary>
	public enum ETelemetry
	{
		SessionBegin = 1,
		SessionEnd = 2,
		MapEnter = 3,
		MapExit = 4,
		CreatePlayer = 5,
		CreatePartyMember = 6,
		PlayerUnconcious = 7,
		PartyMemberUnconcious = 8,
		PlayerDeath = 9,
		PartyMemberDeath = 10,
		KillCreature = 11,
		QuestBegin = 12,
		QuestEnd = 13,
		PlayerSession = 14,
		PartyDeath = 15,
		GameSessionBegin = 16,
        GameSessionEnd = 17,
        CharacterAttack = 18,
        ApplicationSessionBegin = 19,
        ApplicationSessionEnd = 20,
        QuestUpdated = 21,
        CharacterDamaged = 22,
        CharacterReceiveInjury = 23,
        CombatAbilityUsed = 24,
        CombatStatusChanged = 25,
        CombatStatusPauseChanged = 26,
        PlayerMoved = 27,
    }

    /// <summary>
    /// Sent as text by CombatStatusChanged through ToString.
    /// </summary>
    public enum ECombatStatus
    {
        CombatStart,
        CombatEnd
    }

    /// <summary>
    /// Both option flags are read from GameState.Option on every access rather than cached, so a
    /// change in the options affects the next send at once; sending needs both to be true.
    /// </summary>
    private bool m_askedToEnableAnalytics { get { return GameState.Option.GetOption( GameOption.BoolOption.ANALYTICS_MESSAGE_SHOWN ); } } 
    private bool m_analyticsEnabled { get{ return GameState.Option.GetOption( GameOption.BoolOption.ANALYTICS_ENABLED ); } }

    /// <summary>
    /// Session state where Guid.Empty means no session. The application GUID gates
    /// GameSessionBegin, the game GUID gates game and map events, and the previous player GUID lets
    /// GameSessionBegin recognise a reload of the same player.
    /// </summary>
    private Guid m_applicationSessionGuid = Guid.Empty;
	private Guid m_gameSessionGuid = Guid.Empty;
    private Guid m_currentPlayerGuid = Guid.Empty;
    private Guid m_previousPlayerGuid = Guid.Empty;
	private Guid m_mapGuid = Guid.Empty;
	/// <summary>
	/// Set by MapEnter and cleared by MapExit and GameSessionEnd; every in-map event copies it into
	/// MapName.
	/// </summary>
	private string m_mapName = string.Empty;
    /// <summary>
    /// Last position reported by PlayerMoved. It starts at the origin and changes only when a
    /// report passes the distance check.
    /// </summary>
    private Vector3 m_previousPlayerPosition = Vector3.zero;

    /// <summary>
    /// Finds the component in the scene on first use and caches it; it returns null if no
    /// AnalyticsManager exists.
    /// </summary>
    public static AnalyticsManager Instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = UnityEngine.Object.FindObjectOfType<AnalyticsManager>();
			}
			return s_instance;
		}
	}

    /// <summary>
    /// Handler for GameState.Option.OptionsReloaded, so opting in after start-up opens the
    /// application session. ApplicationSessionBegin returns early if a session is already open, so
    /// repeated reloads send only one begin record.
    /// </summary>
    void OnOptionsReloaded( GameMode options )
    {
        if (m_askedToEnableAnalytics && m_analyticsEnabled)
        {
            Instance.ApplicationSessionBegin();
        }
    }

    /// <summary>
    /// The single message object handed out by GetNodeFromPool and reused for every event.
    /// </summary>
    TeleMsg m_message = new TeleMsg();

    /// <summary>
    /// Subscribes so later option reloads are seen. The connector is created before
    /// ApplicationSessionBegin runs here; otherwise SendMessageRequest would find no connection and
    /// discard the begin record.
    /// </summary>
    private void Start()
    {
        GameState.Option.OptionsReloaded += OnOptionsReloaded;

        CreateConnector();

        if (m_askedToEnableAnalytics && m_analyticsEnabled)
        {
            ApplicationSessionBegin();
        }
    }

	/// <summary>
	/// Builds the connector at most once. It returns without change when the address is empty, the
	/// port is zero, or a connector already exists.
	/// </summary>
	public void CreateConnector()
	{
		if (ConnectionIpAddress.Length == 0 || ConnectionPort == 0)
		{
			return;
		}

		if (mConnection != null)
		{
			// Already created
			return;
		}

		ConnectorConfig config = new ConnectorConfig();
		config.TableTag = ConnectionTableTag;
		config.Host = ConnectionIpAddress;
		config.Port = ConnectionPort;
		config.HostName = HostName;
		// With the default setting, the certificate is looked up under streamingAssetsPath at
		// Plugins/Certificates/cert.cer.
		config.CertificatePath = Path.Combine(Application.streamingAssetsPath, ConnectionCertificatePath);
		mConnection = new FluentdConnector(config);
	}

	private void Log(string s)
	{
	}

	/// <summary>
	/// Shuts the connector down and unsubscribes, so the options object holds no reference to a
	/// destroyed component.
	/// </summary>
	private void OnDestroy()
	{
		Shutdown();

        GameState.Option.OptionsReloaded -= OnOptionsReloaded;
    }

	/// <summary>
	/// Drops the connector reference in every case, but calls its Shutdown only while the analytics
	/// option is on. CreateConnector can build a new connector afterwards.
	/// </summary>
	public void Shutdown()
	{
		if (mConnection == null)
		{
			return;
		}

        if (m_analyticsEnabled)
        {
            mConnection.Shutdown();
        }

		mConnection = null;

		return;
	}

    /// <summary>
    /// Returns the text of the first network interface whose physical address string is not empty,
    /// in the order GetAllNetworkInterfaces lists them. When no interface has one, it returns a
    /// fixed error text.
    /// </summary>
    private string GetMacAddress()
    {
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface adapter in nics)
        {
            PhysicalAddress address = adapter.GetPhysicalAddress();
            if (address.ToString() != string.Empty)
            {
                return address.ToString();
            }
        }

        return "error mac address";
    }

	/// <summary>
	/// Hands out the shared m_message rather than a new object. Each message must therefore go
	/// through SendMessageRequest, which clears it, before the next event starts filling it.
	/// </summary>
	private TeleMsg GetNodeFromPool()
	{
        return m_message;
	}

	/// <summary>
	/// Gate for every event: if the prompt has not been shown, analytics is off, or there is no
	/// connector, the message is cleared and dropped. Every path, including a send, clears the
	/// message so the shared object starts empty.
	/// </summary>
	private void SendMessageRequest(TeleMsg msg)
	{
        if( !m_askedToEnableAnalytics || !m_analyticsEnabled )
        {
            msg.Clear();
            return;
        }

		if (mConnection == null)
		{
			// Can't send!  Don't have a connection
            msg.Clear();
			return;
		}

		mConnection.SendMessage(msg);
        msg.Clear();
	}

    /// <summary>
    /// GUIDs travel as strings in Guid.ToString's default form, 32 hex digits with hyphens; an
    /// unset GUID is sent as the text of Guid.Empty.
    /// </summary>
    private void AddGuid(ref TeleMsg msg, string name, Guid theGuid)
    {
        AddString(ref msg, name, theGuid.ToString());
    }

    private void AddString(ref TeleMsg msg, string name, string theString)
	{
		TeleMsg.FIELDstr field;
		field = new TeleMsg.FIELDstr();
		field.Name = name;
		field.Str = theString;
		msg.Strs.Add(field);
	}

	/// <summary>
	/// Takes a long so both int counts and flags fit; callers pass bools as 1 or 0.
	/// </summary>
	private void AddInt(ref TeleMsg msg, string name, long theInt)
	{
		TeleMsg.FIELDint field;
		field = new TeleMsg.FIELDint();
		field.Name = name;
		field.Int = theInt;
		msg.Ints.Add(field);
	}

	/// <summary>
	/// Callers pass float vector components, which are widened to double.
	/// </summary>
	private void AddDouble(ref TeleMsg msg, string name, double theDouble)
	{
		TeleMsg.FIELDdbl field;
		field = new TeleMsg.FIELDdbl();
		field.Name = name;
		field.Dbl = theDouble;
		msg.Dbls.Add(field);
	}

	/// <summary>
	/// Opens the application session once; a second call while the GUID is set returns without
	/// sending. SteamId is sent as 0 when the app does not use Steam or the Steam ID is not valid.
	/// </summary>
	public void ApplicationSessionBegin()
	{
		if (m_applicationSessionGuid != Guid.Empty)
		{
			return;
		}

		m_applicationSessionGuid = Guid.NewGuid();
		Log("ApplicationSessionGuid: " + m_applicationSessionGuid);

        ulong steamId = 0;
	    if( SteamManager.AppUsesSteam )
        {
            CSteamID id = SteamManager.GetSteamID();
            if( id.IsValid() )
            {
                steamId = id.m_SteamID;
            }
        }

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.ApplicationSessionBegin;
        message.Version = VERSION;
		message.Name = ETelemetry.ApplicationSessionBegin.ToString();

		AddGuid(ref message, "ApplicationSessionGuid", m_applicationSessionGuid);
		AddString(ref message, "SteamId", steamId.ToString());
		AddString(ref message, "MACAddress", GetMacAddress());
		AddString(ref message, "BuildVersion", ProductConfiguration.GetVersion());
		// The three-letter ISO language of the current culture, for example "eng" for English
		// cultures, while Language carries the game's own language option.
		AddString(ref message, "SystemLocale", CultureInfo.CurrentCulture.ThreeLetterISOLanguageName );
		AddString(ref message, "Language", GameState.Option.LanguageName );

		SendMessageRequest(message);
	}

	/// <summary>
	/// Closes the application session and clears the game session GUID and both player GUIDs, so
	/// the next GameSessionBegin cannot count as a reload; the map fields are left as they are.
	/// Nothing is sent without an open application session. A false exitFrontEnd is reported as
	/// "ingame exit".
	/// </summary>
	public void ApplicationSessionEnd(bool exitFrontEnd)
	{
        if (m_applicationSessionGuid == Guid.Empty)
        {
            Log("ANALYTICS: ApplicationSessionEnd: no application session!");
            return;
        }

        string endCode = exitFrontEnd ? "frontend exit" : "ingame exit";

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.ApplicationSessionEnd;
        message.Version = VERSION;
		message.Name = ETelemetry.ApplicationSessionEnd.ToString();

		AddGuid(ref message, "ApplicationSessionGuid", m_applicationSessionGuid);
		AddString(ref message, "EndCode", endCode);

		SendMessageRequest(message);

		m_applicationSessionGuid = Guid.Empty;
        m_gameSessionGuid = Guid.Empty;
        m_currentPlayerGuid = Guid.Empty;
        m_previousPlayerGuid = Guid.Empty;
	}

	/// <summary>
	/// Starts a game session only inside an application session and only when no game session is
	/// open; a second call returns without replacing the open one.
	/// </summary>
	public void GameSessionBegin(Guid playerGuid, bool newGame, bool loadedGame)
	{
		if (m_applicationSessionGuid == Guid.Empty)
		{
			Log("ANALYTICS: GameSessionBegin: invalid application session!");
			return;
		}
		if (m_gameSessionGuid != Guid.Empty)
		{
			Log("ANALYTICS: GameSessionBegin: stomping previous game session!");
			return;
		}

		m_currentPlayerGuid = playerGuid;
		m_gameSessionGuid = Guid.NewGuid();

		// ReloadGame is 1 when the player GUID matches the one from the last session. Example:
		// GameSessionEnd for player A stores A as previous; GameSessionBegin(A, ...) then sends
		// ReloadGame 1, while GameSessionBegin(B, ...) sends 0.
		bool reloadedGame = false;
		if (m_currentPlayerGuid == m_previousPlayerGuid)
		{
			reloadedGame = true;
		}
		// Stored before the send, so a later begin with the same player is detected even if this
		// record is dropped.
		m_previousPlayerGuid = m_currentPlayerGuid;

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.GameSessionBegin;
        message.Version = VERSION;
		message.Name = ETelemetry.GameSessionBegin.ToString();

		AddGuid(ref message, "ApplicationSessionGuid", m_applicationSessionGuid);
		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddInt(ref message, "NewGame", newGame ? 1 : 0);
		AddInt(ref message, "LoadGame", loadedGame ? 1 : 0);
		AddInt(ref message, "ReloadGame", reloadedGame ? 1 : 0);
        AddString(ref message, "Difficulty", GameState.Option.Difficulty.ToString());

		SendMessageRequest(message);
	}

	/// <summary>
	/// Needs both an open game session and a player GUID; otherwise it returns without sending or
	/// clearing anything. A false exitFrontEnd is reported as "loadgame exit".
	/// </summary>
	public void GameSessionEnd(bool exitFrontEnd)
	{
		if (m_gameSessionGuid == Guid.Empty)
		{
			// Maybe it just hasn't started yet?
			return;
		}

		if (m_currentPlayerGuid == Guid.Empty)
		{
			// Maybe it just hasn't started yet?
			return;
		}

		string endCode = exitFrontEnd ? "frontend exit" : "loadgame exit";

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.GameSessionEnd;
        message.Version = VERSION;
		message.Name = ETelemetry.GameSessionEnd.ToString();

		AddGuid(ref message, "ApplicationSessionGuid", m_applicationSessionGuid);
		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "EndCode", endCode);

		SendMessageRequest(message);

		// Clears the session, map and counters so the next session starts fresh, and keeps the
		// ended player as previous for reload detection in GameSessionBegin.
		m_gameSessionGuid = Guid.Empty;
        m_previousPlayerGuid = m_currentPlayerGuid;
        m_currentPlayerGuid = Guid.Empty;
		m_mapGuid = Guid.Empty;
		m_mapName = string.Empty;
        m_characterAttackCount = 0;
        m_characterDamageCount = 0;
    }

    /// <summary>
    /// Stores the map before sending, so later in-map events carry its name.
    /// </summary>
    public void MapEnter(Guid mapGuid, string mapName)
	{
		if (m_gameSessionGuid == Guid.Empty)
		{
			Log("ANALYTICS: MapEnter: invalid game session!");
			return;
		}
		m_mapGuid = mapGuid;
		m_mapName = mapName;

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.MapEnter;
        message.Version = VERSION;
		message.Name = ETelemetry.MapEnter.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Sends the MapName stored by MapEnter and then clears it, so events between here and the next
	/// MapEnter carry an empty map name.
	/// </summary>
	public void MapExit(Guid mapGuid, string mapName)
	{
		if (m_gameSessionGuid == Guid.Empty)
		{
			Log("ANALYTICS: MapExit: invalid game session!");
			return;
		}

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.MapExit;
        message.Version = VERSION;
		message.Name = ETelemetry.MapExit.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);

		SendMessageRequest(message);

		m_mapGuid = Guid.Empty;
		m_mapName = string.Empty;
	}

    /// <summary>
    /// There is no session check here: outside a game session, the GUID fields hold the text of
    /// Guid.Empty and MapName is empty. The counter goes up before the send gate, so it counts
    /// calls even when nothing is sent.
    /// </summary>
    public void CharacterAttack(Guid attackerGuid, string attackerName, Vector3 attackerPosition, AttackBase attack )
    {
        ++m_characterAttackCount;

        TeleMsg message = GetNodeFromPool();
        if (message == null)
        {
            return;
        }

        // Unity names instantiated copies with a "(Clone)" suffix. Removing every occurrence
        // groups copies of one attack under one name; for example, "Fireball(Clone)" becomes
        // "Fireball".
        string attackName = attack.name;
        attackName = attackName.Replace("(Clone)", string.Empty);

        message.ID = (uint)ETelemetry.CharacterAttack;
        message.Version = VERSION;
        message.Name = ETelemetry.CharacterAttack.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddInt(ref message, "AttackCount", m_characterAttackCount);
        AddGuid(ref message, "AttackerGuid", attackerGuid);
        AddString(ref message, "AttackerName", attackerName);
        AddDouble(ref message, "AttackerPosX", attackerPosition.x);
        AddDouble(ref message, "AttackerPosY", attackerPosition.y);
        AddDouble(ref message, "AttackerPosZ", attackerPosition.z);
        AddString(ref message, "AttackName", attackName);

        SendMessageRequest(message);
    }

    /// <summary>
    /// Follows the same pattern as CharacterAttack with its own counter. The damage is sent as a
    /// double, and only the target name is cleaned of "(Clone)".
    /// </summary>
    public void CharacterReceiveDamage( Guid targetGuid, string targetName, Vector3 targetPosition, float damage )
    {
        ++m_characterDamageCount;

        TeleMsg message = GetNodeFromPool();
        if (message == null)
        {
            return;
        }

        string cleanTargetName = targetName.Replace("(Clone)", string.Empty);

        message.ID = (uint)ETelemetry.CharacterDamaged;
        message.Version = VERSION;
        message.Name = ETelemetry.CharacterDamaged.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddGuid(ref message, "TargetGuid", targetGuid);
        AddString(ref message, "TargetName", cleanTargetName);
        AddInt(ref message, "DamageCount", m_characterDamageCount);
        AddDouble(ref message, "DamageAmount", damage);
        AddDouble(ref message, "TargetPosX", targetPosition.x);
        AddDouble(ref message, "TargetPosY", targetPosition.y);
        AddDouble(ref message, "TargetPosZ", targetPosition.z);

        SendMessageRequest(message);
    }

    /// <summary>
    /// Records the injury count and whether the injury was fatal, as 1 or 0, with no name cleaning
    /// and no position.
    /// </summary>
    public void CharacterReceiveInjury( Guid targetGuid, int injuryCount, bool fatalInjury )
    {
        TeleMsg message = GetNodeFromPool();
        if(message == null)
        {
            return;
        }

        message.ID = (uint)ETelemetry.CharacterReceiveInjury;
        message.Version = VERSION;
        message.Name = ETelemetry.CharacterReceiveInjury.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddGuid(ref message, "TargetGuid", targetGuid);
        AddInt(ref message, "InjuryCount", injuryCount);
        AddInt(ref message, "FatalInjury", fatalInjury ? 1 : 0);

        SendMessageRequest(message);
    }

    /// <summary>
    /// Strips "(Clone)" from both the user and ability names. The position sent belongs to the
    /// target, not the user.
    /// </summary>
    public void CombatAbilityUsed( Guid userGuid, string userName, string abilityName, Vector3 targetPosition)
    {
        TeleMsg message = GetNodeFromPool();
        if(message == null)
        {
            return;
        }

        string cleanUserName = userName.Replace("(Clone)", string.Empty);
        string cleanAbilityName = abilityName.Replace("(Clone)", string.Empty);

        message.ID = (uint)ETelemetry.CombatAbilityUsed;
        message.Version = VERSION;
        message.Name = ETelemetry.CombatAbilityUsed.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddGuid(ref message, "AbilityUserGuid", userGuid );
        AddString(ref message, "AbilityUserName", cleanUserName);
        AddString(ref message, "AbilityName", cleanAbilityName);
        AddDouble(ref message, "TargetPosX", targetPosition.x);
        AddDouble(ref message, "TargetPosY", targetPosition.y);
        AddDouble(ref message, "TargetPosZ", targetPosition.z);

        SendMessageRequest(message);
    }

    /// <summary>
    /// Sends "CombatStart" or "CombatEnd" from the enum name.
    /// </summary>
    public void CombatStatusChanged(ECombatStatus combatStatus)
    {
        TeleMsg message = GetNodeFromPool();
        if(message == null)
        {
            return;
        }

        message.ID = (uint)ETelemetry.CombatStatusChanged;
        message.Version = VERSION;
        message.Name = ETelemetry.CombatStatusChanged.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddString(ref message, "CombatStatus", combatStatus.ToString());

        SendMessageRequest(message);
    }

    /// <summary>
    /// Carries only the session, player and map fields; the pause state itself is not part of the
    /// record.
    /// </summary>
    public void CombatStatusPauseChanged()
    {
        TeleMsg message = GetNodeFromPool();
        if(message == null)
        {
            return;
        }

        message.ID = (uint)ETelemetry.CombatStatusPauseChanged;
        message.Version = VERSION;
        message.Name = ETelemetry.CombatStatusPauseChanged.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName );

        SendMessageRequest(message);
    }

    /// <summary>
    /// Throttles position records. An unchanged position returns at once, and a move whose squared
    /// distance from the last reported position is under 25 is ignored without updating that
    /// position. Example: steps of 3 units in one direction are dropped until the total from the
    /// last report reaches 5, so small moves add up instead of resetting the baseline.
    /// </summary>
    public void PlayerMoved( Vector3 playerPosition )
    {
        if(playerPosition == m_previousPlayerPosition )
        {
            return;
        }
        
        float distSq = GameUtilities.V3SqrDistance2D(playerPosition, m_previousPlayerPosition);
        if( distSq < MinMovementDistSq )
        {
            return;
        }

        // Updated before the send gate, so the baseline moves even when the record is dropped.
        m_previousPlayerPosition = playerPosition;

        TeleMsg message = GetNodeFromPool();
        if (message == null)
        {
            return;
        }
        message.ID = (uint)ETelemetry.PlayerMoved;
        message.Version = VERSION;
        message.Name = ETelemetry.PlayerMoved.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddDouble(ref message, "PlayerPosX", playerPosition.x);
        AddDouble(ref message, "PlayerPosY", playerPosition.y);
        AddDouble(ref message, "PlayerPosZ", playerPosition.z);

        SendMessageRequest( message );
    }

    /// <summary>
    /// Requires stats and a GUID equal to the current player, so it sends only after
    /// GameSessionBegin for that same player.
    /// </summary>
    public void CreatePlayer(Guid playerSessionGuid, CharacterStats stats)
	{
		if (stats == null)
		{
			Log("ANALYTICS: CreatePlayer: invalid character stats!");
			return;
		}
		if (playerSessionGuid != m_currentPlayerGuid)
		{
			Log("ANALYTICS: CreatePlayer: player session id does not match!");
			return;
		}

		// Enum values are sent by name through ToString.
		string characterClass = stats.CharacterClass.ToString();
		string characterRace = stats.CharacterRace.ToString();
		string characterSubRace = stats.CharacterSubrace.ToString();
		string characterGender = stats.Gender.ToString();

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.CreatePlayer;
        message.Version = VERSION;
		message.Name = ETelemetry.CreatePlayer.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddInt(ref message, "Might", stats.BaseMight);
		AddInt(ref message, "Constitution", stats.BaseConstitution);
		AddInt(ref message, "Dexterity", stats.BaseDexterity);
		AddInt(ref message, "Perception", stats.BasePerception);
		AddInt(ref message, "Intellect", stats.BaseIntellect);
		AddInt(ref message, "Resolve", stats.BaseResolve);
		AddString(ref message, "Class", characterClass);
		AddString(ref message, "Race", characterRace);
		AddString(ref message, "SubRace", characterSubRace);
		AddString(ref message, "Gender", characterGender);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Works like CreatePlayer, but with no GUID match and no class field; the record carries the
	/// current player GUID.
	/// </summary>
	public void CreatePartyMember(CharacterStats stats)
	{
		if (stats == null)
		{
			Log("ANALYTICS: CreatePartyMember: invalid character stats!");
			return;
		}

		string characterRace = stats.CharacterRace.ToString();
		string characterSubRace = stats.CharacterSubrace.ToString();
		string characterGender = stats.Gender.ToString();

		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}
		message.ID = (uint)ETelemetry.CreatePartyMember;
        message.Version = VERSION;
		message.Name = ETelemetry.CreatePartyMember.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddInt(ref message, "Might", stats.BaseMight);
		AddInt(ref message, "Constitution", stats.BaseConstitution);
		AddInt(ref message, "Dexterity", stats.BaseDexterity);
		AddInt(ref message, "Perception", stats.BasePerception);
		AddInt(ref message, "Intellect", stats.BaseIntellect);
		AddInt(ref message, "Resolve", stats.BaseResolve);
		AddString(ref message, "Race", characterRace);
		AddString(ref message, "SubRace", characterSubRace);
		AddString(ref message, "Gender", characterGender);

		SendMessageRequest(message);
	}

	/// <summary>
	/// The first three arguments describe the downed character and the last three the killer, and
	/// both names lose "(Clone)". PlayerCharacterGuid is the character's GUID, while PlayerGuid is
	/// the session's player GUID.
	/// </summary>
	public void PlayerUnconscious(Guid playerGuid, string playerName, Vector3 playerPosition, Guid killerGuid, string killerName, Vector3 killerPosition)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		string cleanPlayerName = playerName.Replace("(Clone)", string.Empty);
		string cleanKillerName = killerName.Replace("(Clone)", string.Empty);

		message.ID = (uint)ETelemetry.PlayerUnconcious;
        message.Version = VERSION;
		message.Name = ETelemetry.PlayerUnconcious.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddGuid(ref message, "PlayerCharacterGuid", playerGuid);
		AddString(ref message, "PlayerName", cleanPlayerName);
		AddDouble(ref message, "PlayerPosX", playerPosition.x);
		AddDouble(ref message, "PlayerPosY", playerPosition.y);
		AddDouble(ref message, "PlayerPosZ", playerPosition.z);
		AddGuid(ref message, "KillerGuid", killerGuid);
		AddString(ref message, "KillerName", cleanKillerName);
		AddDouble(ref message, "KillerPosX", killerPosition.x);
		AddDouble(ref message, "KillerPosY", killerPosition.y);
		AddDouble(ref message, "KillerPosZ", killerPosition.z);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Uses the same layout as PlayerUnconscious, with PartyMember field names.
	/// </summary>
	public void PartyMemberUnconscious(Guid partyMemberGuid, string partyMemberName, Vector3 memberPosition, Guid killerGuid, string killerName, Vector3 killerPosition)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		string cleanPartyMemberName = partyMemberName.Replace("(Clone)", string.Empty);
		string cleanKillerName = killerName.Replace("(Clone)", string.Empty);

		message.ID = (uint)ETelemetry.PartyMemberUnconcious;
        message.Version = VERSION;
		message.Name = ETelemetry.PartyMemberUnconcious.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddGuid(ref message, "PartyMemberGuid", partyMemberGuid);
		AddString(ref message, "PartyMemberName", cleanPartyMemberName);
		AddDouble(ref message, "PartyMemberPosX", memberPosition.x);
		AddDouble(ref message, "PartyMemberPosY", memberPosition.y);
		AddDouble(ref message, "PartyMemberPosZ", memberPosition.z);
		AddGuid(ref message, "KillerGuid", killerGuid);
		AddString(ref message, "KillerName", cleanKillerName);
		AddDouble(ref message, "KillerPosX", killerPosition.x);
		AddDouble(ref message, "KillerPosY", killerPosition.y);
		AddDouble(ref message, "KillerPosZ", killerPosition.z);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Sends the same fields as PlayerUnconscious under the PlayerDeath ID.
	/// </summary>
	public void PlayerDeath(Guid playerGuid, string playerName, Vector3 playerPosition, Guid killerGuid, string killerName, Vector3 killerPosition)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		string cleanPlayerName = playerName.Replace("(Clone)", string.Empty);
		string cleanKillerName = killerName.Replace("(Clone)", string.Empty);

		message.ID = (uint)ETelemetry.PlayerDeath;
        message.Version = VERSION;
		message.Name = ETelemetry.PlayerDeath.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddGuid(ref message, "PlayerCharacterGuid", playerGuid);
		AddString(ref message, "PlayerName", cleanPlayerName);
		AddDouble(ref message, "PlayerPosX", playerPosition.x);
		AddDouble(ref message, "PlayerPosY", playerPosition.y);
		AddDouble(ref message, "PlayerPosZ", playerPosition.z);
		AddGuid(ref message, "KillerGuid", killerGuid);
		AddString(ref message, "KillerName", cleanKillerName);
		AddDouble(ref message, "KillerPosX", killerPosition.x);
		AddDouble(ref message, "KillerPosY", killerPosition.y);
		AddDouble(ref message, "KillerPosZ", killerPosition.z);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Matches PartyMemberUnconscious, but its position fields are named MemberPosX, MemberPosY and
	/// MemberPosZ rather than PartyMemberPos.
	/// </summary>
	public void PartyMemberDeath(Guid partyMemberGuid, string partyMemberName, Vector3 memberPosition, Guid killerGuid, string killerName, Vector3 killerPosition)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		string cleanPartyMemberName = partyMemberName.Replace("(Clone)", string.Empty);
		string cleanKillerName = killerName.Replace("(Clone)", string.Empty);

		message.ID = (uint)ETelemetry.PartyMemberDeath;
        message.Version = VERSION;
		message.Name = ETelemetry.PartyMemberDeath.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddGuid(ref message, "PartyMemberGuid", partyMemberGuid);
		AddString(ref message, "PartyMemberName", cleanPartyMemberName);
		AddDouble(ref message, "MemberPosX", memberPosition.x);
		AddDouble(ref message, "MemberPosY", memberPosition.y);
		AddDouble(ref message, "MemberPosZ", memberPosition.z);
		AddGuid(ref message, "KillerGuid", killerGuid);
		AddString(ref message, "KillerName", cleanKillerName);
		AddDouble(ref message, "KillerPosX", killerPosition.x);
		AddDouble(ref message, "KillerPosY", killerPosition.y);
		AddDouble(ref message, "KillerPosZ", killerPosition.z);

		SendMessageRequest(message);
	}

	/// <summary>
	/// Records a kill with the creature's and the killer's GUID, cleaned name and position.
	/// </summary>
	public void KillCreature(Guid creatureGuid, string creatureName, Vector3 creaturePosition, Guid killerGuid, string killerName, Vector3 killerPosition)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		string cleanCreatureName = creatureName.Replace("(Clone)", string.Empty);
		string cleanKillerName = killerName.Replace("(Clone)", string.Empty);

		message.ID = (uint)ETelemetry.KillCreature;
        message.Version = VERSION;
		message.Name = ETelemetry.KillCreature.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddGuid(ref message, "CreatureGuid", creatureGuid);
		AddString(ref message, "CreatureName", cleanCreatureName);
		AddDouble(ref message, "CreaturePosX", creaturePosition.x);
		AddDouble(ref message, "CreaturePosY", creaturePosition.y);
		AddDouble(ref message, "CreaturePosZ", creaturePosition.z);
		AddGuid(ref message, "KillerGuid", killerGuid);
		AddString(ref message, "KillerName", cleanKillerName);
		AddDouble(ref message, "KillerPosX", killerPosition.x);
		AddDouble(ref message, "KillerPosY", killerPosition.y);
		AddDouble(ref message, "KillerPosZ", killerPosition.z);

		SendMessageRequest(message);
	}

    /// <summary>
    /// Reduces the quest file name to its base name; for example, "quests/intro.quest" gives
    /// "intro". questState is sent as given.
    /// </summary>
    public void QuestUpdated(string questFilename, string questState)
    {
        TeleMsg message = GetNodeFromPool();
            if (message == null)
            {
                return;
            }

        string questName = Path.GetFileNameWithoutExtension( questFilename );

        message.ID = (uint)ETelemetry.QuestUpdated;
        message.Version = VERSION;
        message.Name = ETelemetry.QuestUpdated.ToString();

        AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
        AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
        AddString(ref message, "MapName", m_mapName);
        AddString(ref message, "QuestName", questName);
        AddString(ref message, "QuestState", questState);

        SendMessageRequest(message);
    }

	/// <summary>
	/// Sends PlayerDead as 1 or 0 with the session, player and map fields.
	/// </summary>
	public void PartyDeath(bool playerDead)
	{
		TeleMsg message = GetNodeFromPool();
		if (message == null)
		{
			return;
		}

		message.ID = (uint)ETelemetry.PartyDeath;
        message.Version = VERSION;
		message.Name = ETelemetry.PartyDeath.ToString();

		AddGuid(ref message, "GameSessionGuid", m_gameSessionGuid);
		AddGuid(ref message, "PlayerGuid", m_currentPlayerGuid);
		AddString(ref message, "MapName", m_mapName);
		AddInt(ref message, "PlayerDead", playerDead ? 1 : 0);

		SendMessageRequest(message);
	}
}
