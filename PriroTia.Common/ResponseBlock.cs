/*
 * Base for response blocks, carrying the request they answer, an optional follow-up link, and a
 * message with optional error details.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PriroTia.Common
{
	public abstract class ResponseBlock : PriroTiaBlock
	{
		[JsonProperty("request")]
		public Guid Request;
		
		[JsonProperty("followUpTo")]
		public readonly Guid? FollowUpTo;
		
		[JsonProperty("followUpIndex")]
		public readonly uint? FollowUpIndex;
		
		[JsonProperty("message")]
		public string Message;
		[JsonProperty("messageID")]
		public string MessageID;

		[JsonProperty("abnormal", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool? Abnormal;
		
		[JsonProperty("errorSource", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public ErrorSource ErrorSource;
		
		/// <summary>
		/// Json.NET calls this after reading, so a deserialized block never has a null Message; a
		/// block built in code still can.
		/// </summary>
		[OnDeserialized] void OnDeserialized(StreamingContext context) { if (Message == null) Message = string.Empty; }

		protected ResponseBlock(BlockType type) : base(type) { }
	}
}
