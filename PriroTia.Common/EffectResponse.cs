using Newtonsoft.Json;
using System;

namespace PriroTia.Common
{
	[Serializable]
	public class EffectResponse : ResponseBlock
	{
		[JsonProperty(PropertyName = "status")]
		public EffectStatus Status { get; }

		[JsonProperty(PropertyName = "standardError")]
		public StandardErrors? StandardError;

		[JsonProperty(PropertyName = "timeRemaining")]
		public SITimeSpan? TimeRemaining;

		public EffectResponse(EffectStatus status, string message = null) : base(BlockType.EffectResponse)
		{
			Status = status;
			Message = message;
		}

		public EffectResponse(EffectStatus status, StandardErrors error) : base(BlockType.EffectResponse)
		{
			Status = status;
			StandardError = error;
		}

		/// <summary>
		/// The answer to one request; messageID is sent as its camel-case name.
		/// </summary>
		[JsonConstructor]
		public EffectResponse(Guid request, EffectStatus status, SITimeSpan? timeRemaining, string message, StandardErrors? messageID) : base(BlockType.EffectResponse)
		{
			Request = request;
			Status = status;
			TimeRemaining = timeRemaining;
			Message = message;
			StandardError = messageID;
			MessageID = messageID?.ToCamelCase();
		}

		public static implicit operator EffectResponse(EffectStatus status) => new EffectResponse(status);
		public static implicit operator EffectResponse(StandardErrors error) => new EffectResponse(EffectStatus.FailPermanent, error);

		public static implicit operator EffectResponse(
#if NETSTANDARD2_1
			(EffectStatus status, string message) tuple
#else
			Tuple<EffectStatus, string> tuple
#endif
		) => new EffectResponse(tuple.Item1, tuple.Item2);

		public static implicit operator EffectResponse(
#if NETSTANDARD2_1
			(EffectStatus status, StandardErrors error) tuple
#else
			Tuple<EffectStatus, StandardErrors> tuple
#endif
		) => new EffectResponse(tuple.Item1, tuple.Item2);
	}
}
