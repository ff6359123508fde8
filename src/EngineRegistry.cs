/*
 * Reads the logging level from a machine-wide registry value and falls back to
 * LoggingLevel.Default when the key or the value is missing.
 */
namespace RAFA
{
    public static class EngineRegistry
    {
        public static LoggingLevel GetLoggingLevel()
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(@"Software\Aspex\Sparky", false);

            if (key == null) { return LoggingLevel.Default; }
            object value = key.GetValue("LoggingLevel");
            

            if (value == null) { return LoggingLevel.Default; }

            // The stored object is unboxed straight to the enum, so its boxed type has to match
            // the enum's underlying type for the cast to succeed.
            return (LoggingLevel)value;
        }
    }
}
