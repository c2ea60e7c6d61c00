/*
 * A block that reports a status for one or more effects. The effects are named by an array of IDs
 * and an identifier type, with an optional message and message ID. The single-effect constructor
 * marks the IDs as effect identifiers and camel-cases the message ID. The JSON constructor accepts
 * any sequence of IDs and any identifier type.
 */
using PriroTia.Common.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTia.Common
{
    [Serializable]
    public class EffectReport : PriroTiaBlock
    {
        [JsonConverter(typeof(CamelCaseStringEnumConverter<EffectReportType>))]
        public enum EffectReportType
        {
            Game, Video, Audio, Image, Live
        }
        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty(PropertyName = "ids", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] IDs;
        /// <summary>
        /// A getter only, so only the constructors can set it; the JSON constructor receives it by
        /// name.
        /// </summary>
        [JsonProperty(PropertyName = "identifierType")]
        public IdentifierType IDType { get; }
        [JsonProperty(PropertyName = "message")]
        public string Message;
        [JsonProperty(PropertyName = "messageID")]
        public string MessageID;
        [JsonProperty(PropertyName = "effectType")]
        public EffectReportType EffectType { get; }
        [JsonProperty(PropertyName = "status")]
        public EffectStatus Status { get; }

        /// <summary>
        /// For example, IDs a and b with status S and message "m" give "a/b - S - m". A blank
        /// message adds nothing after the status.
        /// </summary>
        public override string ToString() => string.Join('/', IDs) + " - " + Status.ToString() + (string.IsNullOrWhiteSpace(Message) ? string.Empty : " - " + Message);

        public EffectReport(string effect, EffectStatus status, string message = null, Enum messageID = null) : base(BlockType.EffectReport)
        {
            IDs = new string[] { effect };
            IDType = IdentifierType.Effect;
            Status = status;
            Message = message;
            MessageID = messageID?.ToCamelCase();
        }
        /// <summary>
        /// Json.NET binds constructor parameters by name, and the attribute maps idType to
        /// "identifierType". MessageID is not a parameter, so the serializer fills it afterwards as
        /// a public field. A null ids stays null.
        /// </summary>
        [JsonConstructor]
        public EffectReport(IEnumerable<string> ids, [JsonProperty("identifierType")] IdentifierType idType, EffectStatus status, string message = null) : base(BlockType.EffectReport)
        {
            IDs = ids?.ToArray();
            IDType = idType;
            Status = status;
            Message = message;
        }
    }
}
