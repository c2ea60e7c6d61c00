/*
 * Maps each StandardErrors value to an ErrorMessage built from one or two message sources, fixed
 * strings or lambdas that format optional parameters. The extension methods look up that table and
 * either return the ErrorMessage or ask it for friendly or technical text, passing the caller's
 * parameters through. Two SourceType overloads classify where a failure came from: one reads the
 * assembly that declares a method, the other reads the error code. IsAbnormal splits codes into
 * expected refusals and everything else. All state is the static read-only table, built once when
 * the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PriroTia.Games;

#nullable enable

namespace PriroTia.Common
{
    public static class StandardErrorsEx
    {
        /// <summary>
        /// Lambdas in this table get the raw parameters array, so each one handles a null or empty
        /// array by returning its default sentence. A null element is replaced inline, usually by
        /// "[null]" or the default noun. For example, EffectUnknown with an EffectRequest whose
        /// EffectID is "abc" gives "Unknown effect ID: abc". Any other first argument is formatted
        /// directly.
        /// </summary>
        private static readonly IReadOnlyDictionary<StandardErrors, ErrorMessage> _messages = new Dictionary<StandardErrors, ErrorMessage>()
        {
            { StandardErrors.Unknown, ErrorMessage.Unknown },
            { StandardErrors.ExceptionThrown, new ErrorMessage("Unable to activate at this time due to an error. Please report this to support.", "An exception was thrown attempting to run the effect.") },

            { StandardErrors.BadRequest, new ErrorMessage("The effect request was invalid.") },
            { StandardErrors.EffectUnknown, new ErrorMessage("Effect not available. Please report this to support.", @params => @params is null || @params.Length == 0 ? "Unknown effect." : @params[0] is EffectRequest req ? $"Unknown effect ID: {req.EffectID ?? "[null]"}": $"Unknown effect ID: {@params[0] ?? "[null]"}") },
            { StandardErrors.EffectDisabled, new ErrorMessage("This effect is disabled.", @params => @params is null || @params.Length == 0 ? "This effect is disabled." : @params[0] is bool pack ? $"This effect is disabled{(pack ? " by the pack configuration" : string.Empty)}." : "This effect is disabled.") },
            
            { StandardErrors.CannotParseNumber, new ErrorMessage("Unable to parse an embedded quantity. Please report this to support.", @params => @params is null || @params.Length == 0 ? "Invalid quantity." : $"Invalid quantity: {@params[0] ?? "[null]"}") },
            { StandardErrors.UnknownSelection, new ErrorMessage("Unable to parse an option selection. Please report this to support.", @params => @params is null || @params.Length == 0 ? "Invalid selection." : $"Invalid selection: {@params[0] ?? "[null]"}") },
            { StandardErrors.AlreadyFailed, new ErrorMessage("Resent effect already failed.") },
            
            { StandardErrors.ConnectorReadFailure, new ErrorMessage("Unable to activate at this time.", "Connector could not read from the game.") },
            { StandardErrors.ConnectorWriteFailure, new ErrorMessage("Unable to activate at this time.", "Connector could not write to the game.") },
            { StandardErrors.ConnectorNotConnected, new ErrorMessage("Unable to activate at this time.") },
            { StandardErrors.ConnectorNotSupported, new ErrorMessage("Unable to activate for this connection method.", "Effect not supported by the current connector.") },

            { StandardErrors.CooldownPerEffect, new ErrorMessage("Too many pending effects.") },
            { StandardErrors.CooldownGlobal, new ErrorMessage("Too many pending effects.") },
            { StandardErrors.RetryMaxTime, new ErrorMessage("Maximum retry time exceeded.") },
            { StandardErrors.RetryMaxAttempts, new ErrorMessage("Maximum number of retries exceeded.") },

            { StandardErrors.PlayerNotFound, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "The targeted player was not found." : $"{@params[0] ?? "The targeted player"} was not found.") },
            { StandardErrors.CharacterNotFound, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "The targeted character or party member was not found." : $"{@params[0] ?? "The targeted character or party member"} was not found.") },
            { StandardErrors.EnemyNotFound, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "The targeted character or party member was not found." : $"{@params[0] ?? "The targeted character or party member"} was not found.") },
            { StandardErrors.ObjectNotFound, new ErrorMessage("The targeted object was not found.") },
            { StandardErrors.PrerequisiteNotFound, new ErrorMessage("This effect can't be used right now. Try again later.", @params =>
                {
                    // With no arguments there is nothing to name, so the default singular sentence
                    // is returned.
                    if (@params is null || @params.Length == 0) return "A required object is needed but was not found.";

                    // A lone bool only chooses singular or plural wording; a bool in first
                    // position with more arguments falls through and is printed as text.
                    if (@params.Length == 1 && @params[0] is bool multiple) return multiple ? "Required objects are needed but were not found." : "A required object is needed but was not found.";

                    // The first argument becomes the subject, through ToString, with a default
                    // when it is null.
                    var tmp = @params[0]?.ToString() ?? "A required object";

                    // The switch ignores the length value itself; its guards pick an explicit bool
                    // in the second slot if there is one, otherwise the spelling guess from
                    // IsPlural.
                    var plural = @params.Length switch
                    {
                        _ when @params.Length >= 2 && @params[1] is bool b => b,
                        _ => IsPlural(tmp),
                    };

                    // Example: ("Keys") gives "Keys are needed but were not found.", while
                    // ("Keys", false) gives "Keys is needed but was not found."
                    return $"{tmp} {(plural ? "are" : "is")} needed but {(plural ? "were" : "was")} not found.";
                })
            },
            { StandardErrors.NoEmptyContainers, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "No empty containers or slots available." : $"No empty {@params[0] ?? "containers or slots"} available.") },
            { StandardErrors.PartyFull, new ErrorMessage("The player's group or party is full.") },
            { StandardErrors.InvalidArea, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "Effect not applicable or not allowed here." : @params.Length is 1 ? $"Effect not applicable or not allowed {@params[0] ?? "here"}." : $"{@params[0] ?? "Effect"} not applicable or not allowed {@params[1] ?? "here"}.") },
            { StandardErrors.InvalidTarget, new ErrorMessage("This effect can't be used right now. Try again later.", @params =>
                {
                    // No arguments gives the generic singular sentence.
                    if (@params is null || @params.Length == 0) return "The selected target is not valid for this effect.";

                    // A single bool argument switches between the singular and plural generic
                    // sentences, without naming a target.
                    if (@params.Length == 1 && @params[0] is bool multiple) return multiple ? "The selected targets are not valid for this effect." : "The selected target is not valid for this effect.";

                    // The subject defaults here and the predicate defaults to "this effect"; slots
                    // two and three may override either.
                    var thing = @params[0]?.ToString() ?? "The selected target";
                    var predicate = "this effect";
                    // Plurality starts as a guess from the subject's spelling and can be
                    // overridden by a bool argument.
                    var plural = IsPlural(thing);
                    
                    // The second and third slots are each either a bool, which sets plural, or a
                    // string, which sets the predicate. Either order works, and a later slot
                    // overwrites an earlier one of the same kind.
                    if (@params.Length >= 2) ApplyParam(@params[1], ref plural, ref predicate);
                    if (@params.Length >= 3) ApplyParam(@params[2], ref plural, ref predicate);

                    // Example: ("Goblins", "this spell") gives "Goblins are not valid targets for
                    // this spell.", and ("Goblins", false) gives "Goblins is not a valid target
                    // for this effect."
                    return $"{thing} {(plural ? "are" : "is")} not {(plural ? "valid targets" : "a valid target")} for {predicate}.";
                })
            },
            { StandardErrors.NoValidTargets, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "No valid targets found." : $"No {@params[0] ?? "valid targets"} found." ) },
            { StandardErrors.UnqueueablePending, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "This effect is already pending and cannot be queued." : $"{@params[0] ?? "This effect"} is already pending and cannot be queued.") },
            { StandardErrors.SpawnNotAllowedHere, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "The selected object or enemy cannot be spawned here." : $"{@params[0] ?? "The selected object or enemy"} cannot be spawned here.") },
            { StandardErrors.AlreadyMaximum, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "Can't increase this any further." : $"Can't increase {@params[0] ?? "this"} any further.") },
            { StandardErrors.AlreadyMinimum, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "Can't decrease this any further." : $"Can't decrease {@params[0] ?? "this"} any further.") },
            { StandardErrors.AlreadyAcquired, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "Item or object already acquired." : $"{@params[0] ?? "this"} already acquired.") },
            { StandardErrors.AlreadyFinished, new ErrorMessage(@params => @params is null || @params.Length == 0 ? "Selected objective already finished." : @params.Length == 1 ? $"{@params[0] ?? "Selected objective"} already finished." : $"{@params[0] ?? "Selected objective"} already {@params[1] ?? "finished"}.") },
            { StandardErrors.ConflictingEffectRunning, new ErrorMessage("A conflicting effect is already running.") },

            { StandardErrors.ConnectorError, new ErrorMessage("Can't connect to game. Check the game guide, try reconnecting, or contact support.", @params => @params is null || @params.Length == 0 ? "Connector encountered an error." : $"Connector encountered an error: {@params[0] ?? "[null]"}") },
            { StandardErrors.SettingsError, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "Effect settings error." : $"Effect settings error: {@params[0] ?? "[null]"}") },
            { StandardErrors.GameObjectNotFound, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "An object was not found." : $"An object was not found: {@params[0] ?? "[null]"}") },
            { StandardErrors.ObjectStateError, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "An object was in the wrong state." : $"An object was in the wrong state: {@params[0] ?? "[null]"}") },
            { StandardErrors.AlreadyInState, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "The object to modify is already in the target state." : @params?.Length == 1 ? $"The {@params[0] ?? "object to modify"} is already in the target state." : $"The {@params[0] ?? "object to modify"} is already {@params[1] ?? "in the target state"}.") },
            { StandardErrors.RangeError, new ErrorMessage("This effect can't be used right now. Try again later.", @params => @params is null || @params.Length == 0 ? "A value range error occurred." : $"A value range error occurred: {@params[0] ?? "[null]"}") },

            { StandardErrors.NoSession, new ErrorMessage("No active game session..") },
            { StandardErrors.SessionEnding, new ErrorMessage("The game session ended before the effect could be run.") },

            { StandardErrors.EffectNotImplemented, new ErrorMessage("The effect is not implemented.") },
            { StandardErrors.PackResourceMissing, new ErrorMessage("A required file or resource was missing. Please report this to support.", @params => @params is null || @params.Length == 0 ? "A required file or resource was missing." : $"A required file or resource was missing: {@params[0] ?? "[null]"}") },

            { StandardErrors.EmulatorNotSupported, new ErrorMessage("The emulator in use does not support this effect.") },
            { StandardErrors.EmulatorInvalidSetting, new ErrorMessage("The emulator was not properly configured. Please refer to the game setup guide for more information.", @params => @params is null || @params.Length == 0 ? "The emulator was not properly configured. Please refer to the game setup guide for more information." : $"The emulator was not properly configured. {@params[0] ?? "Please refer to the game setup guide for more information."}") },

            { StandardErrors.BadGameState, new ErrorMessage("This effect can't be used right now. Try again later.", @params =>
                @params is null || @params.Length == 0 ? "The game was not ready to process the effect." :
                    @params[0] is GameState state ?
                        state switch
                        {
                            GameState.Unknown => "The game state is unknown.",
                            GameState.Ready => "Unknown error. (A bad game state was reported but the game state was GameState.Ready.)",
                            GameState.Error => "The game is in an error state or has crashed.",
                            GameState.Unmodded => "The game is not modded. Please check the game guide or contact support.",
                            GameState.WrongVersion => "The game is an unsupported version. Please check the game guide or contact support.",
                            GameState.NotFocused => "The game window is not focused.",
                            GameState.Loading => "The game is loading.",
                            GameState.Paused => "The game is paused.",
                            GameState.WrongMode => "The game is in a non-gameplay state (title, credits, etc).",
                            GameState.SafeArea => "The player is in a safe area.",
                            GameState.UntimedArea => "The player is in an untimed area.",
                            GameState.Cutscene => "The game is playing a cutscene.",
                            GameState.BadPlayerState => "The player is not in the correct state.",
                            GameState.Menu => "The game is in a menu.",
                            GameState.Map => "The game is in a map.",
                            GameState.InCombat => "The player is in combat.",
                            GameState.NotInCombat => "The player is not in combat.",
                            _ => $"The game state ({state}) was not GameState.Ready."
                        } :
                        "The game state was not GameState.Ready."
            ) }
        };

        /// <summary>
        /// A spelling guess: true only when the text is not blank and ends in a lowercase 's'.
        /// "Keys" gives true, "KEYS" and "Key" give false.
        /// </summary>
        private static bool IsPlural(string value) => !string.IsNullOrWhiteSpace(value) && value.EndsWith('s');
        /// <summary>
        /// Updates one of the two outputs depending on the argument's runtime type; arguments of
        /// any other type, null included, change nothing.
        /// </summary>
        private static void ApplyParam(object? value, ref bool plural, ref string predicate)
        {
            // A bool is tested first, so it can never be taken as the predicate.
            if (value is bool flag) plural = flag;
            else if (value is string text) predicate = text;
        }

        /// <summary>
        /// A code missing from the table gives ErrorMessage.Unknown instead of throwing, so every
        /// lookup yields a message.
        /// </summary>
        public static ErrorMessage GetMessage(this StandardErrors error) => _messages.TryGetValue(error, out var msg) ? msg : ErrorMessage.Unknown;

        /// <summary>
        /// The parameters array is forwarded as is to the selected message's formatter; the table's
        /// lambdas accept a null or empty array.
        /// </summary>
        public static string GetFriendlyMessage(this StandardErrors error, params object[] parameters) => error.GetMessage().Friendly(parameters);
        public static string GetTechnicalMessage(this StandardErrors error, params object[] parameters) => error.GetMessage().Technical(parameters);

        /// <summary>
        /// Both WithFriendly overloads start from the table entry, or from Unknown for an unmapped
        /// code, and return whatever ErrorMessage.WithFriendly returns.
        /// </summary>
        public static ErrorMessage WithFriendly(this StandardErrors error, string message) => error.GetMessage().WithFriendly(message);
        public static ErrorMessage WithFriendly(this StandardErrors error, ErrorMessage.MessageSource message) => error.GetMessage().WithFriendly(message);
        
        /// <summary>
        /// Same lookup as WithFriendly, but the technical source is the one that gets replaced.
        /// </summary>
        public static ErrorMessage WithTechnical(this StandardErrors error, string message) => error.GetMessage().WithTechnical(message);
        public static ErrorMessage WithTechnical(this StandardErrors error, ErrorMessage.MessageSource message) => error.GetMessage().WithTechnical(message);

        /// <summary>
        /// Classifies by the simple name of the assembly that declares the method. The prefixes
        /// include the trailing dot, so an assembly named exactly "ConnectorLib" falls to External.
        /// "PriroTia.Games" itself is PackCore, while packs need the longer "PriroTia.Games.Packs."
        /// prefix.
        /// </summary>
        public static ErrorSource SourceType(this MethodBase method)
        {
            // A method with no declaring type, or an assembly whose name is null, gives null here
            // and is classified as Unknown.
            switch (method.DeclaringType?.Assembly.GetName().Name)
            {
                case null: return ErrorSource.Unknown;

                // Cases are tested top to bottom. Names are matched ordinally and case sensitively
                // by prefix or exact text.
                case var name when name.StartsWith("ConnectorLib."): return ErrorSource.Connector;
                
                case "PriroTia.Games": return ErrorSource.PackCore;
                // Only this exact assembly name maps to RPC; similar names fall through to the
                // later cases.
                case "PriroTia.Client.Slim": return ErrorSource.RPC;

                // The exact "PriroTia.Games" case has already been tested, so only names that
                // continue past "Packs." reach GamePack.
                case var name when name.StartsWith("PriroTia.Games.Packs."): return ErrorSource.GamePack;
                
                default: return ErrorSource.External;
            }
        }
        /// <summary>
        /// Maps an error code to the layer it is attributed to. Codes not listed, such as the
        /// not-found, target, state and emulator errors, fall to Unknown.
        /// </summary>
        public static ErrorSource SourceType(this StandardErrors error)
        {
            switch(error)
            {
                // HasFlag is tested before the specific cases, so any value that carries all of
                // BadGameState's bits is attributed to the game, even if it would also match a
                // later label.
                case var flag when flag.HasFlag(StandardErrors.BadGameState): return ErrorSource.Game;

                // A malformed request is treated as coming from outside this code.
                case StandardErrors.BadRequest: return ErrorSource.External;

                case StandardErrors.EffectUnknown: 
                case StandardErrors.EffectDisabled: return ErrorSource.GamePack;

                // Already failed, an unparsable quantity and an unknown option are attributed to
                // the request's sender, so they count as External.
                case StandardErrors.AlreadyFailed:
                case StandardErrors.CannotParseNumber:
                case StandardErrors.UnknownSelection: return ErrorSource.External;

                // ConnectorError is grouped with the other connector codes here, but the table
                // gives it its own support-facing friendly text.
                case StandardErrors.ConnectorError: 
                case StandardErrors.ConnectorReadFailure:
                case StandardErrors.ConnectorWriteFailure:
                case StandardErrors.ConnectorNotConnected:
                case StandardErrors.ConnectorNotSupported: return ErrorSource.Connector;

                case StandardErrors.SettingsError: return ErrorSource.GamePack;

                // Retry limits and cooldowns are attributed to PackCore, matching the exact-name
                // case in the method overload.
                case StandardErrors.RetryMaxTime:
                case StandardErrors.RetryMaxAttempts:
                case StandardErrors.CooldownPerEffect:
                case StandardErrors.CooldownGlobal: return ErrorSource.PackCore;

                // Both session codes are attributed to Session.
                case StandardErrors.NoSession:
                case StandardErrors.SessionEnding: return ErrorSource.Session;

                // An unimplemented effect and a missing pack resource are attributed to the game
                // pack.
                case StandardErrors.EffectNotImplemented:
                case StandardErrors.PackResourceMissing: return ErrorSource.GamePack;

                case StandardErrors.Unknown:
                default: return ErrorSource.Unknown;
            }
        }
        /// <summary>
        /// Returns false for refusals that this switch treats as expected: game-state codes, an
        /// unsupported connector, retry and cooldown limits, and a session that is ending. Every
        /// other code returns true, Unknown and NoSession included.
        /// </summary>
        public static bool IsAbnormal(this StandardErrors error)
        {
            switch (error)
            {
                // The flag test is checked first, as in SourceType, so any value carrying
                // BadGameState's bits returns false before the specific labels are looked at.
                case var flag when flag.HasFlag(StandardErrors.BadGameState): return false;

                // The labels from here down share the single return false below.
                case StandardErrors.ConnectorNotSupported:

                case StandardErrors.RetryMaxTime:
                case StandardErrors.RetryMaxAttempts:
                case StandardErrors.CooldownPerEffect:
                case StandardErrors.CooldownGlobal:

                case StandardErrors.SessionEnding: return false;

                // Not-found, target, settings, connector read and write, and all unlisted codes
                // land here as abnormal.
                default: return true;
            }
        }
    }
}
