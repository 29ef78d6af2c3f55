/*
 * Holds one description and data string pair for a sensor reading.
 */
namespace Express_Core.Models
{
    public class sensorDataModel
    {
        public string Description { get; set; }
        public string Data { get; set; }
    }
}
