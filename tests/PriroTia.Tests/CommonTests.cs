/*
 * Checks the shared library's behaviour directly, without a running service. Effects and effect
 * requests are read from hand-written JSON and checked field by field. Protocol blocks go through
 * the `RoundTrip` helper: each is written, read back by block type and compared. Standard errors
 * are checked for message text, source and abnormality. The static `Log` has listeners and file
 * output switched on and then restored. A final test covers string, enum, collection, task,
 * reflection, JSON and viewer-name helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroTia.Client.WebSocket.Data;
using PriroTia.Common;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>
    /// The shared part's features: effect definitions, protocol blocks, standard errors, logging
    /// and helpers.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// Parses a full effect definition and checks each field. The "(5s)" in the name is ignored
        /// for the display name, which is rebuilt from the 90-second duration as "1.5 minutes".
        /// </summary>
        [Fact]
        public void EffectDefinitionIsReadFromJson()
        {
            var effect = JsonConvert.DeserializeObject<Effect>(@"{
                ""effectID"": ""speedUp"", ""name"": ""Speed Up (5s)"", ""type"": ""VIDEO"", ""duration"": 90, ""quantity"": [2, 5],
                ""parameters"": {
                    ""tint"": { ""id"": ""tint"", ""name"": ""Tint"", ""type"": ""hex-color"" },
                    ""size"": { ""id"": ""size"", ""name"": ""Size"", ""type"": ""options"", ""items"": [ { ""id"": ""big"", ""name"": ""Big"" }, { ""id"": ""small"", ""name"": ""Small"" } ] }
                },
                ""alignment"": { ""orderliness"": ""lawful"", ""morality"": ""evil"" }
            }");

            Assert.Equal("speedUp", effect.ID);
            Assert.Equal(EffectType.Video, effect.EffectType);
            Assert.Equal(90, effect.Duration.Value.TotalSeconds);
            // The two-element quantity array becomes a range from 2 to 5.
            Assert.Equal((2u, 5u), ((uint, uint))effect.Quantity);
            Assert.True(effect.HasQuantity);
            Assert.Equal(ParameterBase.ParameterType.HexColor, effect.Parameters["tint"].Type);
            Assert.Equal(new[] { "big", "small" }, effect.Parameters["size"].Select(o => o.ID));
            Assert.Equal(new Alignment(Orderliness.Lawful, Morality.Evil), effect.Alignment);
            // Evil morality maps to -1 on the float scale.
            Assert.Equal(-1f, effect.Alignment.Value.Morality.FloatValue());
            Assert.Equal("Speed Up (1.5 minutes)", effect.DisplayName);
            // The duration argument replaces whatever bracketed text the name already has. A value
            // of 1 gives the singular "second".
            Assert.Equal("Jump (1 second)", Effect.GetDisplayName("Jump (9 Mins)", 1));
            // With no duration the name is returned unchanged.
            Assert.Equal("Jump", Effect.GetDisplayName("Jump", null));
            // A type name the enum does not know is read as `Unknown` instead of failing
            // deserialization.
            Assert.Equal(EffectType.Unknown, JsonConvert.DeserializeObject<Effect>(@"{ ""id"": ""x"", ""type"": ""hologram"" }").EffectType);

            // What is written reads back: alignment floats, option items, parameter IDs and types.
            var written = JsonConvert.DeserializeObject<Effect>(JsonConvert.SerializeObject(effect));
            // Alignment is compared as a whole after the trip, so both axes must survive being
            // written as floats and read back.
            Assert.Equal(effect.Alignment, written.Alignment);
            Assert.Equal(new[] { "big", "small" }, written.Parameters["size"].Select(o => o.ID));
            Assert.Equal(("tint", ParameterBase.ParameterType.HexColor), (written.Parameters["tint"].ID, written.Parameters["tint"].Type));
            // The colour parameter is written and read on its own. Comparing ARGB values avoids
            // `Color`'s named-colour equality, since `Color.Red` and a colour built from the same
            // components are not equal under `Equals`.
            var tint = JsonConvert.DeserializeObject<ParameterColor>(JsonConvert.SerializeObject(new ParameterColor("Tint", "tint", Color.Red)));
            Assert.Equal(Color.Red.ToArgb(), tint.Value.ToArgb());
            // A zero quantity is rejected when converted to a range.
            Assert.Throws<ArgumentException>(() => (QuantityRange)0u);

            // Spaces, underscores and punctuation are removed, and the letter after each removed
            // separator is capitalised.
            Assert.Equal("myCoolEffect", Effect.SanitizeID("my cool_effect!"));
            // An ID that would start with a digit gets a leading underscore: "9 lives" becomes
            // "_9Lives".
            Assert.Equal("_9Lives", Effect.SanitizeID("9 lives"));
            // Input with no usable characters still gives a non-empty ID.
            Assert.Equal("_", Effect.SanitizeID("!!"));
        }

        /// <summary>
        /// Reads an effect request through the server message envelope. The "type" field selects
        /// `EffectRequest` as the payload.
        /// </summary>
        [Fact]
        public void EffectRequestIsReadThroughServerMessage()
        {
            // A fresh GUID is spliced into the JSON so the parsed ID can be compared exactly.
            var requestID = Guid.NewGuid();
            var message = JsonConvert.DeserializeObject<ServerMessage>(@"{ ""domain"": ""pub"", ""type"": ""effect-request"", ""payload"": {
                ""requestID"": """ + requestID + @""", ""effect"": { ""id"": ""paint"", ""name"": ""Paint"", ""type"": ""game"", ""duration"": 15 },
                ""requester"": { ""ccUID"": ""cc1"", ""profile"": ""twitch"", ""originID"": ""1"", ""name"": ""Alice"" },
                ""contributors"": [ { ""ccUID"": ""cc2"", ""profile"": ""twitch"", ""originID"": ""2"", ""name"": ""Bob"" } ],
                ""parameters"": {
                    ""size"": { ""type"": ""options"", ""id"": ""big"", ""title"": ""Big"", ""value"": ""big"" },
                    ""tint"": { ""type"": ""hex-color"", ""id"": ""tint"", ""title"": ""Tint"", ""value"": ""#FF8000"" }
                },
                ""retryInterval"": [ null, 5 ], ""retryMaxTime"": 30,
                ""sourceDetails"": { ""type"": ""tiktok"" }
            } }");

            var request = Assert.IsType<EffectRequest>(message.Payload);
            Assert.Equal(requestID, request.ID);
            Assert.Equal("paint", request.EffectID);
            // The duration of 15 is read as seconds.
            Assert.Equal(15, request.Duration.TotalSeconds);
            // The JSON gives no quantity, and it reads as 1.
            Assert.Equal(1u, request.Quantity);
            // `Viewers` lists the contributors first and the requester last: Bob, then Alice.
            Assert.Equal(new[] { "Bob", "Alice" }, request.Viewers.Select(v => v.Name));
            Assert.False(request.Anonymous);
            Assert.Equal("big", request.Parameters["size"].Value);
            // "#FF8000" is parsed as red 255, green 128, blue 0.
            Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), ((Color)request.Parameters["tint"].Value).ToArgb());
            // A null lower bound in the retry interval reads as zero, so [null, 5] becomes 0 to 5
            // seconds.
            Assert.Equal((0.0, 5.0), (request.RetryInterval.Minimum.TotalSeconds, request.RetryInterval.Maximum.TotalSeconds));
            Assert.Equal(30, request.RetryMaxTime.Value.TotalSeconds);
            Assert.IsType<TikTokSourceDetails>(request.SourceDetails);
            // This request, which has retry fields and a TikTok source, reads as aggressive retry.
            // The second request below has neither and does not.
            Assert.True(request.AggressiveRetry);

            // Anonymous drops the viewers; an unknown source gives no details; a bad colour
            // surfaces when the parameters are read.
            var other = JsonConvert.DeserializeObject<EffectRequest>(@"{ ""effectRequestID"": """ + requestID + @""", ""anonymous"": true,
                ""requester"": { ""ccUID"": ""cc1"", ""profile"": ""twitch"", ""originID"": ""1"" },
                ""sourceDetails"": { ""type"": ""other"" }, ""parameters"": { ""tint"": { ""type"": ""hex-color"", ""value"": ""orange"" } } }");
            // The request is marked anonymous, so the requester given in the JSON does not appear
            // in `Viewers`.
            Assert.Empty(other.Viewers);
            Assert.True(other.Anonymous);
            Assert.Null(other.SourceDetails);
            Assert.False(other.AggressiveRetry);
            // `ThrowsAny` is used because the test only cares that reading the bad "orange" colour
            // fails, not which exception type is thrown.
            Assert.ThrowsAny<Exception>(() => other.Parameters.Count);
        }

        /// <summary>
        /// Writes a block with Json.NET and reads it back through `PriroTiaBlock.Deserialize`,
        /// using the block's own type. It asserts that the result has the same type and compares
        /// equal. Stamps are compared in whole Unix seconds, so precision below a second need not
        /// survive. The copy that was read is returned, so callers check fields on the deserialized
        /// side.
        /// </summary>
        private static T RoundTrip<T>(T block) where T : PriroTiaBlock
        {
            var json = JsonConvert.SerializeObject(block);
            var back = Assert.IsType<T>(PriroTiaBlock.Deserialize(json, block.BlockType));
            Assert.Equal(block, back);
            Assert.Equal(block.Stamp.ToUnixTimeSeconds(), back.Stamp.ToUnixTimeSeconds());
            return back;
        }

        [Fact]
        public void BlocksAreWrittenAndReadBack()
        {
            var requestID = Guid.NewGuid();
            // Passing a standard error also sets `MessageID` to its camel-case name,
            // "badGameState".
            var response = RoundTrip(new EffectResponse(requestID, EffectStatus.TimedBegin, 12.5, "go", StandardErrors.BadGameState));
            Assert.Equal((requestID, EffectStatus.TimedBegin, 12.5, "go", "badGameState", StandardErrors.BadGameState),
                (response.Request, response.Status, response.TimeRemaining.Value.TotalSeconds, response.Message, response.MessageID, response.StandardError));
            // A bare status converts to a response whose message reads back as an empty string,
            // not null.
            Assert.Equal(string.Empty, RoundTrip<EffectResponse>(EffectStatus.Success).Message);

            var report = RoundTrip(new EffectReport(new[] { "a", "b" }, IdentifierType.Group, EffectStatus.NotVisible, "hidden"));
            Assert.Equal(new[] { "a", "b" }, report.IDs);
            Assert.Equal((IdentifierType.Group, EffectStatus.NotVisible, "hidden"), (report.IDType, report.Status, report.Message));
            // Statuses are written in camel case, as "notVisible".
            Assert.Contains("\"status\":\"notVisible\"", JsonConvert.SerializeObject(report));

            var dataRequest = RoundTrip(new DataRequest("health") { RetryMaxAttempts = 3, AttemptDuration = 2 });
            Assert.Equal(("health", 3u, 2.0), (dataRequest.Key, dataRequest.RetryMaxAttempts.Value, dataRequest.AttemptDuration.TotalSeconds));
            // The follow-up keeps the key and retry limit, and points back to the original request
            // through `FollowUpTo`.
            var followUp = RoundTrip(dataRequest.GetFollowUp(1));
            Assert.Equal(("health", 3u, dataRequest.ID), (followUp.Key, followUp.RetryMaxAttempts.Value, followUp.FollowUpTo.Value));
            // `DelayEstimated` carries its 7-second estimate as `TimeRemaining`.
            Assert.Equal(7, RoundTrip(DataResponse.DelayEstimated("health", 7)).TimeRemaining.Value.TotalSeconds);

            var dataResponse = RoundTrip(new DataResponse("health", EffectStatus.Success, "say \"hi\"", 4, messageID: StandardErrors.RangeError));
            Assert.Equal(("health", EffectStatus.Success, "say hi", 4.0, "rangeError"), (dataResponse.Key, dataResponse.Status, dataResponse.Value.Value<string>(), dataResponse.TimeRemaining.Value.TotalSeconds, dataResponse.MessageID));

            // The level is given as a `long` because that is the type Json.NET reads JSON integers
            // back as, so the comparison with 3L holds.
            var genericEvent = RoundTrip(new GenericEventBlock("levelUp", new Dictionary<string, object> { ["level"] = 3L }, true));
            Assert.Equal(("levelUp", true, 3L), (genericEvent.EventType, genericEvent.Internal, genericEvent.Data["level"]));
        }

        [Fact]
        public void StandardErrorsGiveMessagesSourcesAndAbnormality()
        {
            Assert.Equal("This effect can't be used right now. Try again later.", StandardErrors.BadGameState.GetFriendlyMessage());
            // Passing a game state narrows the technical message to that state. Without one, a
            // generic sentence is used.
            Assert.Equal("The game is paused.", StandardErrors.BadGameState.GetTechnicalMessage(GameState.Paused));
            Assert.Equal("The game was not ready to process the effect.", StandardErrors.BadGameState.GetTechnicalMessage());
            // The two arguments fill the target and the spell into the message in order.
            Assert.Equal("Goblins are not valid targets for this spell.", StandardErrors.InvalidTarget.GetTechnicalMessage("Goblins", "this spell"));
            Assert.Equal("Keys are needed but were not found.", StandardErrors.PrerequisiteNotFound.GetTechnicalMessage("Keys"));
            // Given a request, the message names the effect's ID ("paint"), not its display name.
            Assert.Equal("Unknown effect ID: paint", StandardErrors.EffectUnknown.GetTechnicalMessage(new EffectRequest(new Effect("Paint", "paint"))));
            // A value outside the enum falls back to "Unknown error."
            Assert.Equal("Unknown error.", ((StandardErrors)999).GetFriendlyMessage());
            // A custom friendly text replaces the standard one for that error.
            Assert.Equal("custom", StandardErrors.PartyFull.WithFriendly("custom").Friendly());

            Assert.Equal(ErrorSource.Game, StandardErrors.BadGameState.SourceType());
            Assert.Equal(ErrorSource.GamePack, StandardErrors.EffectUnknown.SourceType());
            Assert.Equal(ErrorSource.Session, StandardErrors.SessionEnding.SourceType());
            Assert.Equal(ErrorSource.Unknown, StandardErrors.PartyFull.SourceType());
            // A method from this test assembly, outside the library, is classed as an external
            // source.
            Assert.Equal(ErrorSource.External, MethodBase.GetCurrentMethod().SourceType());

            Assert.False(StandardErrors.BadGameState.IsAbnormal());
            Assert.False(StandardErrors.CooldownGlobal.IsAbnormal());
            Assert.True(StandardErrors.ExceptionThrown.IsAbnormal());
            Assert.True(StandardErrors.Unknown.IsAbnormal());
        }

        /// <summary>
        /// The `Log` is static and shared by every test. Its hooks are therefore removed and file
        /// output is switched off in `finally`, even when an assertion fails. Assembly-wide test
        /// parallelization is disabled, so no other test logs at the same time.
        /// </summary>
        [Fact]
        public async Task LogReachesListenersAndItsFile()
        {
            var lines = new List<(string, LogLevel)>();
            Action<string, LogLevel> listener = (line, level) => lines.Add((line, level));
            // Posted events are captured through a `TaskCompletionSource`. The test then awaits it
            // with a timeout instead of assuming the event arrives synchronously.
            var posted = new TaskCompletionSource<Event>();
            Action<Event> poster = e => posted.TrySetResult(e);
            Log.OnMessage += listener;
           Log.EventPosted += poster;
            Log.FileOutput = true;
            try
            {
                // A fresh GUID marker lets the assertions pick out this test's lines from anything
                // else in the listener list or log file.
                var marker = Guid.NewGuid().ToString();
                // The NUL character in the message is written out as a line break, as the first
                // assertion below checks.
                Log.Error($"failed {marker}\0second line");
                Log.Instance.Debug(marker);
                Log.PostEvent(new { text = marker, none = (string)null }, "test", LogLevel.Effect, "tag");

                // `EndsWith` is used because the delivered line carries more text in front of the
                // message.
                Assert.Contains(lines, l => l.Item2 == LogLevel.Error && l.Item1.EndsWith($"failed {marker}{Environment.NewLine}second line"));
                Assert.Contains(lines, l => l.Item2 == LogLevel.Debug && l.Item1.EndsWith(marker));
                // Error lines go to "Error.log" inside `OUTPUT_FOLDER`, next to the library's
                // assembly.
                var file = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), Log.OUTPUT_FOLDER, "Error.log");
                Assert.Contains($"failed {marker}", File.ReadAllText(file));

                var ev = await posted.Task.WaitAsync(TimeSpan.FromSeconds(5));
                // The anonymous object is posted as JSON with its null property left out, so only
                // "text" remains.
                Assert.Equal(($"{{\"text\":\"{marker}\"}}", "test", LogLevel.Effect), (ev.Message, ev.Source, ev.Level));
                Assert.Equal(new[] { "tag" }, ev.Tags);
            }
            finally
            {
                Log.FileOutput = false;
                Log.OnMessage -= listener;
               Log.EventPosted -= poster;
            }
        }

        private enum Sample { First, Second }

        [Fact]
        public async Task HelpersFollowTheirRules()
        {
            // A leading acronym is lowered as a whole: "HTMLParser" becomes "htmlParser".
            Assert.Equal("htmlParser", "HTMLParser".ToCamelCase());
            Assert.Equal("abab", "ab".Repeat(2));
            // Five million repeats of three characters give 15,000,000 characters, checking a
            // large count.
            Assert.Equal(15_000_000, "abc".Repeat(5_000_000).Length);
            // Returns the text before the first '='.
            Assert.Equal("key", "key=value".Until('='));

            Assert.Equal("badGameState", StandardErrors.BadGameState.ToCamelCase());
            Assert.Equal("Warning", LogLevel.Warning.GetName());
            Assert.Equal(Sample.Second, EnumEx<Sample>.Parse("Second"));
            // `TryParse` accepts "first" in lower case, while `Parse` above is given the exact
            // member name.
            Assert.True(EnumEx<Sample>.TryParse("first", out var first) && first == Sample.First);
            // Some `GameState` members share a numeric value, so the list of values is longer than
            // the list of distinct values.
            Assert.True(EnumEx<GameState>.Values.Count > EnumEx<GameState>.DistinctValues.Count);
            // With both flags set, "Warnings", which is not the member name itself, still resolves
            // to `Warning`.
            Assert.True(EnumEx<LogLevel>.TryParse("Warnings", true, true, out var described) && described == LogLevel.Warning);
            // Two enum elements of 4 bytes each give 8.
            Assert.Equal(8, new[] { LogLevel.Warning, LogLevel.Error }.GetUnmanagedSize());

            // `UnionWith` appends only items not already present and skips repeats within the
            // input: {1, 2} plus {2, 3, 3} gives {1, 2, 3}.
            var list = new List<int> { 1, 2 };
            list.UnionWith(new[] { 2, 3, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, list);
            // The same rule is checked on a 20-item list: only 25 is new, and only once, giving
            // 21.
            var big = Enumerable.Range(0, 20).ToList();
            big.UnionWith(new[] { 5, 25, 25 });
            Assert.Equal(21, big.Count);
            // Non-null items move to the front in their original order, and the nulls gather at
            // the end. The count stays 6.
            var gaps = new List<string> { null, "a", null, "b", "c", null };
            gaps.CompactNotNullElements();
            Assert.Equal(new[] { "a", "b", "c", null, null, null }, gaps);

            // A continuation on a faulted task surfaces as cancellation, not as the original
            // `InvalidOperationException`.
            var then = Task.FromException<int>(new InvalidOperationException()).Then(v => v + 1);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => then);
            Assert.Equal(2, await Task.FromResult(1).Then(v => v + 1));

            var ran = 0;
            // The first handler in the multicast delegate throws. `InvokeSafe` still runs the
            // second, so `ran` reaches 1.
            Action handlers = () => throw new InvalidOperationException();
            handlers += () => ran++;
            handlers.InvokeSafe();
            Assert.Equal(1, ran);

            // Matching against the open generic `IEnumerable<>` works for the closed `List<int>`.
            Assert.True(typeof(List<int>).ImplementsInterface(typeof(IEnumerable<>)));
            // The simple name of the nested type drops its enclosing type. `Max` is found by name
            // and called with 3 and 4, giving 4.
            Assert.Equal(("Enumerator", 4), (typeof(List<int>.Enumerator).GetSimpleName(), typeof(Math).InvokeStaticMethod("Max", 3, 4)));
            Assert.Null(((string)null).IfNotNull(s => s.ToUpper()));
            Assert.Equal(new[] { "id" }, new JObject { ["id"] = 1, ["other"] = 2 }.RemovePropertiesExcept("id").Properties().Select(p => p.Name));
            Assert.True(JValue.CreateNull().IsNull());
            var holder = new JObject { ["name"] = "x", ["list"] = new JArray(1, 2) };
            Assert.Equal("x", holder["name"].GetValueSafe<string>());
            // The JSON array is converted to `List<int>` while being read.
            Assert.True(holder.TryGetValue<List<int>>("list", out var items) && items.SequenceEqual(new[] { 1, 2 }));

            // Viewer record with profile "twitch" and origin "42", whose name has an accented
            // letter and an underscore.
            var viewer = new UserRecord("cc1", "twitch", "42", "Zoë_99", "zoe");
            // The portable and ASCII forms drop "ë" and "_", giving "Zo99". The Unicode form keeps
            // the name as given. The ID joins profile and origin as "twitch_42".
            Assert.Equal(("Zo99", "Zoë_99", "twitch_42"), (viewer.PortableName, viewer.SanitizedName(TextEncoding.Unicode), viewer.ID));
            Assert.Equal("Zo99", viewer.SanitizedName(TextEncoding.Ascii));
            // A name with no usable characters falls back to "A viewer".
            Assert.Equal("A viewer", new UserRecord("cc2", "twitch", "43", "★ ★").PortableName);
        }
    }
}
