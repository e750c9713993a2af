/*
 * Holds the string keys this agent uses for records, the gateway configuration and tool actions,
 * plus shared Errors values for missing configuration entries. Validator checks the configuration
 * for AddressKey, PortKey and LabelsKey and returns the matching one of the three Errors when a
 * key is absent. These Errors fields are static readonly, so every failed check returns the same
 * instance instead of creating a new one.
 */
using common_agent.utils;

namespace PTLConnector
{
    public static class Defaults
    {
        public const string AgentType = "velvoro.ptl";
        #region Record keys
        public const string JobKey = "job";
        public const string CountKey = "count";
        public const string PageKey = "page";
        public const string TextKey = "text";

        //keys for config file
        public const string LabelKey = "label";
        public const string LabelsKey = "labels";
        public const string AddressKey = "address";
        public const string PortKey = "port";

        public const string AlarmKey = "alarm";
        public const string LedsKey = "leds";

        public const string JobsKey = "jobs";
        public const string DisplaysKey = "displays";
        #endregion
        #region Tool keys
        public const string AddDisplayActionKey = "add_display";
        public const string AddJobActionKey = "add_job";
        public const string TurnOffAlarmActionKey = "turn_off_alarm";
        public const string TurnOnAlarmActionKey = "turn_on_alarm";
        public const string BlinkLedsActionKey = "blink_leds";
        public const string TurnOnLedsActionKey = "turn_on_leds";
        public const string TurnOffLedsActionKey = "turn_off_leds";
        #endregion

        public static readonly Errors ErrAddressKeyNotFound = new Errors("PTL gateway address not found");
        public static readonly Errors ErrPortKeyNotFound = new Errors("PTL gateway port not found");
        public static readonly Errors ErrLabelsKeyNotFound = new Errors("PTL labels not found");
    }
}
