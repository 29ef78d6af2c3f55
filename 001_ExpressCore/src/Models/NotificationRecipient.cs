/*
 * Links one recipient to a notification by its ID and a type code, optionally naming a customer or
 * device, with extra settings kept as a serialized string.
 */
using RedefineImpossible;

namespace Express_Core.Models
{
	public class NotificationRecipient
	{
		public int NotificationRecipientId { get; set; }
		public int NotificationId { get; set; }
		public int ENotificationType { get; set; }
		public int? CustomerToNotifyId { get; set; }
		public int? DeviceToNotifyId { get; set; }
		public string SerializedRecipientProperties { get; set; }

		public NotificationRecipient() {}
	}
}
