using PriroTia.Common;
using Newtonsoft.Json;
using System;

namespace PriroTia.Client.WebSocket
{
	[Serializable]
	public class EffectResponse
	{
		[JsonProperty(PropertyName = "status")]
		public EffectStatus Status { get; }

		[JsonProperty(PropertyName = "message")]
		public string Message;

		[JsonProperty(PropertyName = "standardError")]
		public StandardErrors? StandardError;

		public EffectResponse(EffectStatus status, string message = null)
		{
			Status = status;
			Message = message;
		}

		public EffectResponse(EffectStatus status, StandardErrors error)
		{
			Status = status;
			StandardError = error;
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
