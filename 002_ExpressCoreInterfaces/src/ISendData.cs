/*
 * Contract for a receiver that takes one list of sensor messages per call.
 */
using System.Collections.Generic;

namespace Express_Core_Interfaces
{
    public interface ISendData
    {
        void ProcessData(List<Monnit.Mine.SensorMessage> result);
    }
}
