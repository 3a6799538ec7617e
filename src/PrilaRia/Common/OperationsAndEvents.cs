/*
 * Defines the byte-sized codes that name protocol events, operations and parameters, plus two
 * small enums for event receivers and item types. EventCode, OperationCode, OperationParam and
 * ParameterCode use byte as their base type, so every value must lie between 0 and 255. Both sides
 * of the connection must agree on each value, so an existing number should keep its meaning. C#
 * accepts two names with the same value, so a collision compiles silently and has to be caught by
 * reading the list.
 */
namespace PrilaRia.Common
{
    /// <summary>
    /// The codes run from 11 to 39 with no gaps, so the next new event takes 40.
    /// </summary>
    public enum EventCode : byte
    {
        ChatMessage = 11,
        ConsoleCommandMessage = 12,
        BodyUpdateAll = 13,
        BodyUpdateCore = 14,
        BodySpawn = 15,
        BodyAssign = 16,
        GameTime = 17,
        ProjectileSpawn = 18,
        GameEvent = 19,
        StaticSpawn = 20,
        EntityDespawn = 21,
        ClientCommand = 22,
        InputAck = 23,
        ServerStatus = 24,
        GameTick = 25,
        FootstepSpawn = 26,
        EffectsUpdate = 27,
        ProjectileUpdate = 28,
        OpenItemContainer = 29,
        CloseItemContainer = 30,
        AddItemToItemContainer = 31,
        RemoveItemFromItemContainer = 32,
        InteractionInfo = 33,
        UpdateItemInItemContainer = 34,
        MapMarkerCreate = 35,
        MapMarkerUpdate = 36,
        MapMarkerDestroy = 37,
        /// <summary>
        /// BodyUpdateCoreDelta and TriggerItemMove come after the map marker codes. Adding new
        /// codes at the end keeps the earlier byte values unchanged.
        /// </summary>
        BodyUpdateCoreDelta = 38,
        TriggerItemMove = 39,
    }

    /// <summary>
    /// Values start at 1, so default(EventReceiver) is 0 and matches no named member.
    /// </summary>
    public enum EventReceiver
    {
        ItemSubscriber = 1,
        ItemOwner = 2,
    }

    /// <summary>
    /// Avatar is 0, which makes it the default value of an ItemType field.
    /// </summary>
    public enum ItemType
    {
        Avatar = 0,
        Bot = 1,
    }

    /// <summary>
    /// Numbered codes start at 110. Nil sits last but is explicitly 0, and its position in the list
    /// does not change that.
    /// </summary>
    public enum OperationCode : byte
    {
        ProtocolVersion = 110,
        LoginByUsernamePassword = 111,
        Signup = 112,
        ListCharacters = 113,
        CreateCharacter = 114,
        DeleteCharacter = 115,
        SelectCharacter = 116,
        LoadingFinished = 117,
        ChatMessage = 118,
        GetMap = 119,
        ConsoleCommand = 120,
        BodyMovement = 121,
        GetMapInfo = 122,
        GetServerInfo = 123,
        /** OLD SKILL CODES */
        RequestCastCancel = 150,
        RequestCastStart = 151,
        RequestCastToggle = 152,

        /** PARTY */
        PartyInvite = 153,
        PartyAcceptInvite = 154,
        PartyKick = 155,
        PartyLeave = 156,
        PartyGet = 157,

        /** CLAN */
        FinderClanList = 160,
        FinderClanGet = 161,
        FinderClanSet = 162,
        /// <summary>
        /// This value jumps to 166, so 163 to 165 are unused in this enum.
        /// </summary>
        FinderClanWhisper = 166,

        /* SLARG PROTOCOL */
		Ping = 200,
		Msg = 201,
        Rqt = 202,
        Rlt = 203,
        GetSkillDefinitions = 204,
        GetItemDefinitions = 205,
        OpenItemContainer = 206,
        CloseItemContainer = 207,
        UseEntity = 208,
        MoveItem = 209,
        InteractionInfo = 210,
        ItemContextCommand = 211,
        SetSkillBelt = 212,
        ClanLeave = 213,
        ClanInvite = 214,
        ClanCreate = 215,
        ClanGet = 216,
        GetBalancing = 217,
        SkillPointsSpent = 218,

        /** DATA ADMIN */
        DataAdminGetValue = 219,
        DataAdminSetValue = 220,
        DataAdminGetChildNames = 221,
		
		GetStatistics = 222,
		ClanAcceptInvite = 223,
        ClanRejectInvite = 224,
        LoginBySessionId = 225,
        GetStaticBalancingContainer = 226,

        /** CRAFTING */
        CraftItemWithRecipe = 227,
        LearnSkillFromPatternItem = 228,
        ForgetSkill = 229,

        /** SKILL BARS */
        SetSkillBarSetup = 230,
        RespectGive = 231,
        RespectQueryGive = 232,
        RespectQueryGeneralInfo = 233,
        RespectQueryCharacterHistoryGiven = 234,
        RespectQueryCharacterHistoryReceived = 235,
        RespectQueryClanHistoryReceived = 236,

        GetEntityByGlobalName = 237,

        GetDataStoreValue = 238,

        QueryClanJudgementHistory = 239,

        ClientCalling = 240,

        GeneralStorageGet = 241,
        GeneralStorageSet = 242,

        ClanVoteForLeader = 243,
        ClanKick = 244,
        ClanDisband = 245,
        ClanToggleRight = 246,

        QueryName = 247,

        AnswerPopupWithOptions = 248,

        ClanTransferLeadership = 249,
        
        EntityContextCommand = 250,
        
        ClanSetMotd = 251,
        ClanSetAlliances = 252,
        /// <summary>
        /// Because Nil is 0, it is also default(OperationCode), so an OperationCode that was never
        /// set reads as Nil.
        /// </summary>
        Nil = 0
    }

    /// <summary>
    /// Uses keys 0 to 2. These sit below every ParameterCode value, since that enum starts at 60.
    /// </summary>
    public enum OperationParam : byte
    {
        Msg_TypeId = 0,
        Msg_Payload = 1,
        Msg_RequestId = 2,
    }

    /// <summary>Central place to keep byte-codes for Custom Parameters. Collected here to avoid collisions</summary>
    /// <remarks>Param Codes must be between 0 and 255 inclusively and unique in the List or Dictionary.</remarks>
    public enum ParameterCode : byte
    {
        /// <summary>
        /// Apart from this code at 60, values run from 91 to 185. The values 121, 132, 136 and 139
        /// are unused, and a new code must differ from every existing one.
        /// </summary>
        EventCode = 60,
        Username = 91,
        OldPosition = 92,
        Position = 93,
        Properties = 94,
        ItemId = 95,
        ItemType = 96,
        PropertiesRevision = 97,
        CustomEventCode = 98,
        EventData = 99,
        TopLeftCorner = 100,
        TileDimensions = 101,
        BottomRightCorner = 102,
        WorldName = 103,
        ViewDistanceEnter = 104,
        PropertiesSet = 105,
        PropertiesUnset = 106,
        EventReliability = 107,
        EventReceiver = 108,
        Subscribe = 109,
        ViewDistanceExit = 110,
        InterestAreaId = 111,
        CounterReceiveInterval = 112,
        CounterName = 113,
        CounterTimeStamps = 114,
        CounterValues = 115,
        Rotation = 116,
        OldRotation = 117,
        ProtocolVersion = 118,
        Password = 119,
        Nickname = 120,
        CharacterList = 122,
        CharacterId = 123,
        ChatText = 124,
        ChatSender = 125,
        RequestId = 126,
        ProtoPayload = 127,
        EntityId = 128,
        Map = 129,
        ConsoleCommand = 130,
        ConsoleCommandOutput = 131,
        ComponentIndex = 133,
        ComponentData = 134,
        RelativeTick = 135,
        DeltaTime = 137,
        TimeTime = 138,
        RelativeTickStartAndDelta = 140,
        SkillDefinitions = 141,
        StatusText = 142,
        Key = 143,
        TimeGameToServerTimeDeltaInSec = 144,
        FootstepType = 145,
        X = 146,
        Y = 147,
        XY = 148,
        RelativeTickDelta = 149,
        DirectionAndIsLeft = 150,
        ItemContainerId = 151,
        DestinationItemContainerId = 152,
        InteractionType = 153,
        ContextCommand = 154,
        SkillIdList = 155,
        Name = 156,
        ClanId = 157,
        Path = 158,
        Value = 159,
        ChatMessageType = 160,
        MapMarkerId = 161,
        SessionId = 162,
        DestinationItemId = 163,
        ProtoPayloadMore = 164,
        ContextCommandParameter = 165,
        StaticBalancingContainer = 166,
        ItemDefinitionId = 167,
        SkillDefinitionId = 168,
        IsPlayer = 169,
        IndexStart = 170, 
        IndexLimit = 171,
        Context = 172,
        Id = 173,
        Option = 174,
        UnixTimestamp = 175,
        Right = 176,
        IsSelf = 177,
        ServerId = 178,
        ServerName = 179,
        EntityUniqueId = 180,
        ChatReceiver = 181,
        IndexTotal = 182,
        PartyId = 183,
        Source = 184,
        /// <summary>
        /// At 185 this is the highest code, which leaves 186 to 255 free within the byte range.
        /// </summary>
        ShowClosed = 185
    }
}
