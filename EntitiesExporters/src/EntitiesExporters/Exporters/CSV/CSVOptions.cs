/*
 * Holds five flags that choose which motion values a CSV export includes: position, velocity,
 * angular velocity, acceleration and angular acceleration. The constructor sets each flag from the
 * argument in the same position.
 */
namespace EntitiesExporters.Exporters.CSV {
    public struct CSVOptions
    {
        public bool usePosition;
        public bool useVelocity;
        public bool useAngularVelocity;
        public bool useAcceleration;
        public bool useAngularAcceleration;

        public CSVOptions(bool position,
                          bool velocity,
                          bool angularVelocity,
                          bool acceleration,
                          bool angularAcceleration)
        {
            usePosition = position;
            useVelocity = velocity;
            useAngularVelocity = angularVelocity;
            useAcceleration = acceleration;
            useAngularAcceleration = angularAcceleration;
        }
    }
}
