/*
 * Checks the configuration fields for the address, port and labels keys in that order and returns
 * the shared Errors for the first one missing, or null when all three are there; values are not
 * examined.
 */
using common_agent.utils;

namespace PTLConnector
{
    public static class Validator
    {
        public static Errors ValidateConfiguration(Gateway.Config config)
        {
            Errors errors = null;
            if (!config.Value.Fields.ContainsKey(Defaults.AddressKey))
            {
                errors = Defaults.ErrAddressKeyNotFound;
            }
            else if (!config.Value.Fields.ContainsKey(Defaults.PortKey))
            {
                errors = Defaults.ErrPortKeyNotFound;
            }
            else if (!config.Value.Fields.ContainsKey(Defaults.LabelsKey))
            {
                errors = Defaults.ErrLabelsKeyNotFound;
            }
            return errors;
        }
    }
}
