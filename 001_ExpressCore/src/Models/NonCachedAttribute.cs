/*
 * Plain record of a named attribute tied to an optional gateway and sensor, carrying up to four
 * string values and no logic.
 */
using RedefineImpossible;

namespace Express_Core.Models
{
	public class NonCachedAttribute
	{
		public int NonCachedAttributeId { get; set; }
		public int? GatewayId { get; set; }
		public int? SensorId { get; set; }
		public string Name { get; set; }
		public string Value1 { get; set; }
		public string Value2 { get; set; }
		public string Value3 { get; set; }
		public string Value4 { get; set; }

		public NonCachedAttribute() {}
	}
}
