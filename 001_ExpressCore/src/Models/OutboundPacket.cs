/*
 * Same header fields as the received packet, but with a sent time in place of a receive time, an
 * encryption flag and a processing time added, and no endpoint string.
 */
using System;
using RedefineImpossible;

namespace Express_Core.Models
{
	public class OutboundPacket
	{
		public int OutboundPacketId { get; set; }
		public int? CsnetId { get; set; }
		public int? Apnid { get; set; }
		public int? Version { get; set; }
		public int? Power { get; set; }
		public int? Response { get; set; }
		public int? MessageCount { get; set; }
		public string Message { get; set; }
		public DateTime? SentDate { get; set; }
		public bool? More { get; set; }
		public int? Sequence { get; set; }
		public bool? Encrypted { get; set; }
		public DateTime? ProcessingTime { get; set; }

		public OutboundPacket() {}
	}
}
