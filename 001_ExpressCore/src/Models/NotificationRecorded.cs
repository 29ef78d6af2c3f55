/*
 * Record of one sent notification: its source, recipient, subject, text and content, delivery and
 * acknowledgement state, credit usage and retry bookkeeping.
 */
using System;
using RedefineImpossible;

namespace Express_Core.Models
{
	public class NotificationRecorded
	{
		public int NotificationRecordedId { get; set; }
		public int? NotificationId { get; set; }
		public int? SensorId { get; set; }
		public int? GatewayId { get; set; }
		public int ENotificationType { get; set; }
		public int? CustomerId { get; set; }
		public string Reading { get; set; }
		public string NotificationSubject { get; set; }
		public string NotificationText { get; set; }
		/// <summary>
		/// Non-nullable, so an unset record reads DateTime.MinValue rather than null.
		/// </summary>
		public DateTime NotificationDate { get; set; }
		public int? SentToDeviceId { get; set; }
		public int? QueueId { get; set; }
		public string SerializedRecipientProperties { get; set; }
		public bool? Delivered { get; set; }
		public DateTime? AcknowledgedDate { get; set; }
		public string Status { get; set; }
		public int? NotificationCreditId { get; set; }
		public int? NotificaitonCreditCount { get; set; }
		public string NotificationContent { get; set; }
		public string NotifyingOn { get; set; }
		public string SentTo { get; set; }
		/// <summary>
		/// Retry flag and count are both nullable, so null stays distinct from false and zero for
		/// any code that reads them.
		/// </summary>
		public bool? DoRetry { get; set; }
		public int? RetryCount { get; set; }
		public int? NotificationTriggeredId { get; set; }

		public NotificationRecorded() {}
	}
}
