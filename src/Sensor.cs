using System.Collections.Generic;
using Comm;

namespace NXT.VB
{
    public partial class Sensor
    {
        /// <summary>
        /// Stores the type and, with a link, sends each brick type and mode of its mapping to the
        /// port. -1 for a type outside 800–810 or when the brick refuses.
        /// </summary>
        public unsafe int setSensorType(int vSensorType)
        {
            Dictionary<int, int> lMapping = getSensorMapping(vSensorType);
            if (lMapping == null)
            {
                return -1;
            }
            lSensorType = vSensorType;
            if (lCommunication == null)
            {
                return 1;
            }
            foreach (KeyValuePair<int, int> lEntry in lMapping)
            {
                if (!lCommunication->setInputMode(lPort, lEntry.Key, lEntry.Value))
                {
                    return -1;
                }
            }
            return 1;
        }

        /// <summary>
        /// The ultrasonic sensor (805) gives its distance, every other type its scaled value; -1
        /// when the brick does not answer.
        /// </summary>
        public unsafe int getValue()
        {
            if (lSensorType == 805)
            {
                return lCommunication->getDistance(lPort);
            }
            return lCommunication->getInputValue(lPort);
        }
    }
}
