/*
 * Plain notification row with no logic: class, type and compare codes, the target application,
 * sensor or gateway, text and compare value, snooze and last-sent data, a time window, one
 * schedule key per weekday, and several flags.
 */
using System;
using RedefineImpossible;

namespace Express_Core.Models
{
	public class Notification
	{
		public int NotificationId { get; set; }
		public int? ENotificationClass { get; set; }
		public int? ENotificationType { get; set; }
		public long? ApplicationId { get; set; }
		public long? SensorId { get; set; }
		public long? GatewayId { get; set; }
		public string NotificationText { get; set; }
		/// <summary>
		/// Unlike the nullable codes around it, the compare type and snooze duration are plain ints
		/// and read zero until set.
		/// </summary>
		public int ECompareType { get; set; }
		public string Version { get; set; }
		public string CompareValue { get; set; }
		public int SnoozeDuration { get; set; }
		public DateTime? LastSent { get; set; }
		public string Name { get; set; }
		public long? CustomerToNotifyId { get; set; }
		public DateTime? StartTime { get; set; }
		public DateTime? EndTime { get; set; }
		/// <summary>
		/// Seven separate nullable keys, one per weekday, so each day can reference a different
		/// schedule or none.
		/// </summary>
		public long? MondayScheduleId { get; set; }
		public long? TuesdayScheduleId { get; set; }
		public long? WednesdayScheduleId { get; set; }
		public long? ThursdayScheduleId { get; set; }
		public long? FridayScheduleId { get; set; }
		public long? SaturdayScheduleId { get; set; }
		public long? SundayScheduleId { get; set; }
		public bool? IsDeleted { get; set; }
		public bool? IsActive { get; set; }
		public long? AdvancedNotificationId { get; set; }
		public long? AccountId { get; set; }
		public string Scale { get; set; }
		public bool? AlwaysSend { get; set; }
		public bool? ApplySnoozeByTriggerDevice { get; set; }
		public string Subject { get; set; }

		public Notification() {}
	}
}
