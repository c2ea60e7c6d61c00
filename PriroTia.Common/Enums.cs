/*
 * Declares the shared enumerations for messages, effects, errors, logging, game state and
 * alignment, each bound to a camel-case string converter for JSON. Where values are implicit, they
 * follow declaration order, so inserting a member in the middle renumbers every member after it.
 * The other enums carry explicit values that group related members or give each flag its own bit.
 */
using System;
using System.ComponentModel;
using PriroTia.Common.Converters;
using Newtonsoft.Json;

namespace PriroTia.Common {
    /// <summary>
    /// Byte-sized tags grouped by high nibble: 0x10 to 0x12 are the three effect messages, 0x2_
    /// holds data, 0xd_ and 0xe_ hold menu and session tags, and 0xf_ holds the control tags.
    /// </summary>
    [JsonConverter(typeof(CamelCaseStringEnumConverter<BlockType>))]
    public enum BlockType : byte {
        EffectRequest  = 0x10,
        EffectResponse = 0x11,
        EffectReport   = 0x12,
        DataRequest    = 0x20,
        DataResponse   = 0x21,
        GenericEvent   = 0x30,
        Rpc            = 0x40,

        MenuLoad        = 0xd1,
        GameSelection   = 0xe1,
        SessionState    = 0xe2,
        SessionAttach   = 0xe3,
        ConnectorStatus = 0xe4,

        KeepAlive = 0xf0,
        Command   = 0xf1,
        Shutdown  = 0xfe,
    }

    /// <summary>
    /// Each medium has one bit, so values combine, e.g. Video | Audio = 3; Game is zero, so it sets
    /// no bits and HasFlag(Game) is true for every value, while Unknown takes the top bit of the
    /// uint.
    /// </summary>
    [Flags, JsonConverter(typeof(CamelCaseStringEnumConverter))]
    public enum EffectType : uint {
        Game        = 0,
        Video       = 1 << 0,
        Audio       = 1 << 1,
        Image       = 1 << 2,
        Live        = 1 << 3,
        StreamerBot = 1 << 4,
        Unknown     = 1u << 31,
    }

    [JsonConverter(typeof(CamelCaseStringEnumConverter<ErrorSource>))]
    public enum ErrorSource {
        Unknown = 0,
        Connector,
        /// <summary>
        /// Description gives a display name with a space where the member name runs words together.
        /// </summary>
        [Description("Pack Core")]
        PackCore,
        [Description("Game Pack")]
        GamePack,
        Game,
        RPC,
        Session,
        User,
        External,
    }

    /// <summary>
    /// General levels use bits 0 to 4 and socket and effect tracing use bits 8 to 12, leaving bits
    /// 5 to 7 free; a mask such as Warning | Error equals 3.
    /// </summary>
    [Flags, JsonConverter(typeof(CamelCaseStringEnumConverter<LogLevel>))]
    public enum LogLevel {
        [Description("Warnings")]
        Warning         = 1<<0,
        [Description("Log.Error")]
        Error           = 1<<1,
        [Description("Log.Message")]
        Message         = 1<<2,
        [Description("Log.Debug")]
        Debug           = 1<<3,
        [Description("Exceptions")]
        Exception       = 1<<4,
        [Description("Socket (Raw)")]
        SocketRaw       = 1<<8,
        [Description("Socket (Decoded)")]
        SocketDecoded   = 1<<9,
        [Description("Socket (Parsed)")]
        SocketParsed    = 1<<10,
        [Description("Socket (Debug)")]
        SocketDebug     = 1<<11,
        [Description("Effect Lifetime")]
        Effect          = 1<<12,
    }

    [JsonConverter(typeof(CamelCaseStringEnumConverter<IdentifierType>))]
    public enum IdentifierType {
        /// <summary>
        /// Effect is 0, so an unset field reads as Effect; the rest count up to LegacyDefault = 3.
        /// </summary>
        Effect = 0,
        Group,
        Category,
        LegacyDefault,
    }

    /// <summary>
    /// Values run from 0 to 11 in declaration order, e.g. TimedBegin is 4, so the blank-line groups
    /// depend on member order.
    /// </summary>
    [JsonConverter(typeof(CamelCaseStringEnumConverter<EffectStatus>))]
    public enum EffectStatus {
        Success = 0,
        FailTemporary,
        FailPermanent,
        DelayEstimated,

        TimedBegin,
        TimedPause,
        TimedResume,
        TimedEnd,

        Visible,
        NotVisible,
        Available,
        Unavailable,
    }

    /// <summary>
    /// BadGameState has a bit of its own, so HasFlag(BadGameState) holds for it alone.
    /// </summary>
    [JsonConverter(typeof(CamelCaseStringEnumConverter<StandardErrors>))]
    public enum StandardErrors {
        Unknown = 0,
        ExceptionThrown,
        BadRequest,
        EffectUnknown,
        EffectDisabled,
        CannotParseNumber,
        UnknownSelection,
        AlreadyFailed,
        ConnectorReadFailure,
        ConnectorWriteFailure,
        ConnectorNotConnected,
        ConnectorNotSupported,
        CooldownPerEffect,
        CooldownGlobal,
        RetryMaxTime,
        RetryMaxAttempts,
        PlayerNotFound,
        CharacterNotFound,
        EnemyNotFound,
        ObjectNotFound,
        PrerequisiteNotFound,
        NoEmptyContainers,
        PartyFull,
        InvalidArea,
        InvalidTarget,
        NoValidTargets,
        UnqueueablePending,
        SpawnNotAllowedHere,
        AlreadyMaximum,
        AlreadyMinimum,
        AlreadyAcquired,
        AlreadyFinished,
        ConflictingEffectRunning,
        ConnectorError,
        SettingsError,
        GameObjectNotFound,
        ObjectStateError,
        AlreadyInState,
        RangeError,
        NoSession,
        SessionEnding,
        EffectNotImplemented,
        PackResourceMissing,
        EmulatorNotSupported,
        EmulatorInvalidSetting,
        /// <summary>
        /// Codes before this one end at 44 (EmulatorInvalidSetting), so values up to 255 remain
        /// before bit 8; this enum has no Flags attribute.
        /// </summary>
        BadGameState = 1 << 8,
    }

    [JsonConverter(typeof(CamelCaseStringEnumConverter<GameState>))]
    public enum GameState {
        Unknown = 0,
        Ready,
        /// <summary>
        /// Another name of Ready: the state IGameStateManager calls ready.
        /// </summary>
        InLevel = Ready,
        /// <summary>
        /// Counting resumes from InLevel, which is 1, so Error is 2 with no gap; because two names
        /// share 1, turning 1 back into a name may give either one.
        /// </summary>
        Error,
        Unmodded,
        WrongVersion,
        NotFocused,
        Loading,
        Paused,
        WrongMode,
        SafeArea,
        UntimedArea,
        Cutscene,
        BadPlayerState,
        Menu,
        Map,
        InCombat,
        NotInCombat,
    }

    /// <summary>
    /// Stored as hundredths (see AlignmentEx).
    /// </summary>
    [JsonConverter(typeof(CamelCaseStringEnumConverter<Orderliness>))]
    public enum Orderliness {
        /// <summary>
        /// Symmetric around Neutral, with the named points at -100, 0 and 100.
        /// </summary>
        Chaotic = -100,
        Neutral = 0,
        Lawful  = 100,
    }

    [JsonConverter(typeof(CamelCaseStringEnumConverter<Morality>))]
    public enum Morality {
        /// <summary>
        /// Same -100 to 100 scale as Orderliness, with Neutral at 0 in both.
        /// </summary>
        Evil    = -100,
        Neutral = 0,
        Good    = 100,
    }

    /// <summary>
    /// The default, Unicode, keeps the raw name; Ascii keeps only portable characters.
    /// </summary>
    [JsonConverter(typeof(CamelCaseStringEnumConverter<TextEncoding>))]
    public enum TextEncoding {
        Unicode = 0,
        Ascii,
    }
}
