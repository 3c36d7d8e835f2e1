// Stand-in for the Windows queries the notifications make: focus assist, session lock, first logon time, and the
// product number and device type of the machine. Each answer comes from an environment variable that a run sets.
namespace IXVEVO.Omen.Stubs
{
    using System;
    using System.Globalization;

    public static class OperatingSystemState
    {
        /// <summary>Off, PriorityOnly or AlarmsOnly.</summary>
        public static string FocusAssist => Value("OMEN_FOCUS_ASSIST", "Off");

        public static bool IsSessionLocked => bool.Parse(Value("OMEN_SESSION_LOCKED", "false"));

        public static DateTime FirstLogonTime => DateTime.Parse(Value("OMEN_FIRST_LOGON", "2020-01-01T00:00:00Z"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

        public static string ProductNumber => Value("OMEN_PRODUCT_NUMBER", "8BAB");

        public static string DeviceType => Value("OMEN_DEVICE_TYPE", "Desktop");

        private static string Value(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
