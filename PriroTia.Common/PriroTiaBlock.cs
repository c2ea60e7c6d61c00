/*
 * Base for every message block. Each block carries a numeric type, an ID drawn from IDSource, a
 * creation timestamp and a Sent event that callers raise through InvokeSent. Deserialize reads the
 * numeric "type" property, or takes a given type, and picks the concrete block class to build.
 * Unlisted types throw. Equality and hashing depend on the ID alone.
 */
using PriroTia.Common.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace PriroTia.Common
{
	[Serializable]
	public abstract class PriroTiaBlock : IEquatable<PriroTiaBlock>
    {
        /// <summary>
        /// Read by the ID field initializer on every construction, so replacing it changes the IDs
        /// of all blocks made afterwards.
        /// </summary>
        public static Func<Guid> IDSource = Guid.NewGuid;
		[JsonProperty(PropertyName = "type")]
		public BlockType BlockType;

		public event Action Sent;
		/// <summary>
		/// Set before the derived constructor runs; deserialization then overwrites it with the
		/// JSON id.
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		public Guid ID = IDSource();

		// Replaces (0, 0, 0, 0, 0, DateTimeKind.Utc) when deserialized without having it set explicitly instead
		[JsonProperty(PropertyName = "stamp"), JsonConverter(typeof(UnixTimestampConverter))]
		public DateTimeOffset Stamp = DateTimeOffset.UtcNow;

		protected PriroTiaBlock(BlockType type) => BlockType = type;

		public static PriroTiaBlock Deserialize(string json) => Deserialize(JToken.Parse(json));
		public static PriroTiaBlock Deserialize(string json, BlockType type) => Deserialize(JToken.Parse(json), type);
		/// <summary>
		/// The token must carry a "type" property holding a byte value that names one of the cases
		/// below.
		/// </summary>
		public static PriroTiaBlock Deserialize(JToken token) => Deserialize(token, (BlockType)token["type"].Value<byte>());
		/// <summary>
		/// Any type not listed here, including GenericEvent's neighbours that have no case, throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static PriroTiaBlock Deserialize(JToken token, BlockType type) => type switch
		{
			BlockType.EffectRequest => token.ToObject<EffectRequest>(),
			BlockType.EffectResponse => token.ToObject<EffectResponse>(),
			BlockType.EffectReport => token.ToObject<EffectReport>(),
			BlockType.DataRequest => token.ToObject<DataRequest>(),
			BlockType.DataResponse => token.ToObject<DataResponse>(),
			BlockType.GenericEvent => token.ToObject<GenericEventBlock>(),
			_ => throw new ArgumentOutOfRangeException()
		};

		/// <summary>
		/// Blocks with the same ID are equal even if their types or contents differ. A follow-up
		/// request, which has a new ID, is never equal to its parent.
		/// </summary>
		public bool Equals(PriroTiaBlock other) => other is not null && (ReferenceEquals(this, other) || ID.Equals(other.ID));

		/// <summary>
		/// Accepts any object that is a PriroTiaBlock, so blocks of different subclasses can
		/// compare equal by ID.
		/// </summary>
		public override bool Equals(object obj) => obj is not null && (ReferenceEquals(this, obj) || (obj.GetType().IsAssignableTo(typeof(PriroTiaBlock)) && Equals((PriroTiaBlock)obj)));

        public override int GetHashCode() => ID.GetHashCode();

		/// <summary>
		/// Raises Sent; nothing happens when no handler is attached.
		/// </summary>
		public void InvokeSent() => Sent?.Invoke();
	}
}
