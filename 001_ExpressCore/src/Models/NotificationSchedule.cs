using System;
using RedefineImpossible;

namespace Express_Core.Models
{
	/// <summary>
	/// One day's schedule with up to two times; every field is nullable.
	/// </summary>
	public class NotificationSchedule
	{
		public int NotificationScheduleId { get; set; }
		public short? DayOfWeek { get; set; }
		public short? NotificationDaySchedule { get; set; }
		public DateTime? FirstTime { get; set; }
		public DateTime? SecondTime { get; set; }

		public NotificationSchedule() {}
	}
}
