/*
 * Holds one received packet row: its key, optional identifier and header numbers, message text,
 * receive time, continuation flag, sequence number and an endpoint string, with no behaviour of
 * its own.
 */
using System;
using RedefineImpossible;

namespace Express_Core.Models
{
	public class InboundPacket
	{
		public int InboundPacketId { get; set; }
		public int? CsnetId { get; set; }
		public int? Apnid { get; set; }
		public int? Version { get; set; }
		public int? Power { get; set; }
		public int? Response { get; set; }
		public int? MessageCount { get; set; }
		public string Message { get; set; }
		public DateTime? ReceivedDate { get; set; }
		public bool? More { get; set; }
		public int? Sequence { get; set; }
		public string EndPoints { get; set; }	

		public InboundPacket() {}
	}
}
