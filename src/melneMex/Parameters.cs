using System.Runtime.ExceptionServices;
using NLog;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex
{
    /** This class holds the state of a specific MAVLINK parameter from
     * the perspective of the ground station. This is useful for storing
     * multiple parameters as a trackable unit as well as supporting controlled
     * values (to the fractional distribution of IEEE-754 float64s).
     */
    public class ParamValues
    {
        /** Default value of epsilon ~ 0.000977
         * 
         * Chosen as the tolerance for a float32 number to change.
         */
        public const double DefaultEpsilon = 0.000977;
        public float value;

        public MAV_PARAM_TYPE type;

        public string config_name { get; private set; }
        public string id { get; private set; }
        public int mask { get; private set; }

        public double epsilon { get; private set; } = DefaultEpsilon;
        public bool inHash { get; set; }

        Logger log = LogManager.GetCurrentClassLogger();

        private ParamValues(string key)
        {
            config_name = key;
            inHash = false;
            mask = 0;
            epsilon = DefaultEpsilon;
        }
        /** Constructor for when you know something is a float
         * 
         * @param  key      string  Parameter ID or config item
         * 
         * @param  _value   float   value
         * 
         * @param  _type    MAV_PARAM_TYPE  parameter type
         * @param  _mask    int             bit mask of which properties have been set
         * @param  _inHash  bool            if part of data structure with params or not
         * @param  _epsilon double          minimum value to count as a deviation from the current value
        */
        public ParamValues(string key, float _value, MAV_PARAM_TYPE _type = 0,
            int _mask = 0, bool _inHash = false, double _epsilon = DefaultEpsilon)
            : this(key)
        {

            value = _value;
            inHash = _inHash;
            if (_type == 0)
            {
                type = MAV_PARAM_TYPE.REAL32;
            }
            else
            {
                type = _type;
            }
            mask = _mask;
            epsilon = _epsilon;
        }

        /** Constructor for when you know something is an int32
         * 
         * @param  key      string  Parameter ID or config item
         * 
         * @param  _value   int     value
         * 
         * @param  _type    MAV_PARAM_TYPE  parameter type
         * @param  _mask    int             bit mask of which properties have been set
         * @param  _inHash  bool            if part of data structure with params or not
         * @param  _epsilon double          minimum value to count as a deviation from the current value
         */
        public ParamValues(string key, int _value, MAV_PARAM_TYPE _type = 0,
            int _mask = 0, bool _inHash = false, double _epsilon = 0)
            : this(key)
        {

            this.value = _value;
            this.inHash = _inHash;
            if (_type == 0)
            {
                this.type = MAV_PARAM_TYPE.INT32;
            }
            else
            {
                this.type = _type;
            }
            this.mask = _mask;
            this.epsilon = _epsilon;
        }

        /** Update the value of this parameter
         */
        public bool UpdateParam(float _value, bool IgnoreEpsilon = false, bool _update = false)
        {
            bool retVal = false;
            if (IgnoreEpsilon)
            {
               this.value = _value;
               retVal = true;
            }
            else if (!Utils.epsilon_equal(_value, this.value, this.epsilon))
            {
                this.value = _value;
                retVal = true;
            }

            if (retVal && _update)
            {
                mavnetConfig.GetInstance().UpdateConfig(config_name, value);
            }

            return retVal;
        }

        /** Update the value and type of this parameter from a mavlink message that
         * mavnetServer can understand.
         * 
         * @param  p        mavlink_param_value_t   param to update from
         * @param  _scale   double                  scale factor to apply to the new value
         * @param  _update  bool                    if true, update the config file too
         * 
         * @return   bool   success
         */
        public bool UpdateParam(mavlink_param_value_t p, double _scale = 1, bool _update=false)
        {
            bool retVal = false;

            if (this.type != p.param_type)
            {
                log.Debug("Mismatched Param Types for {0}. OldType:{1} NewType:{2}", p.param_id, this.type.ToString(), p.param_type.ToString());
                this.type = p.param_type;
            }
            if (string.IsNullOrEmpty(this.id))
            {
                this.id = p.param_id;
            }

            float newval = p.param_value * (float)_scale;
            if (!Utils.epsilon_equal(newval, value, epsilon))
            {
                this.value = newval;
                retVal = true;
            }

            if (retVal && _update)
            {
                mavnetConfig.GetInstance().UpdateConfig(config_name, value);
            }

            return retVal;
        }

        /** Utility function to check if a value is equal to this parameter
         * @param  _value   float   Value to compare against
         * @return  bool            true if this value is the same as the parameters' epsilon range
         */
        public bool IsEqual(float _value)
        {
            return Utils.epsilon_equal(_value, value, epsilon);
        }
    }
}
