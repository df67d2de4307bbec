using Microsoft.Win32;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Registry values.</summary>
    public class KRegistryTools
    {
        /// <summary>The value as text, null when the key or the value is missing.</summary>
        public static string GetRegistryValue(RegistryHive hive, string subKey, string name)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = key?.GetValue(name);
                return value?.ToString();
            }
        }

        /// <summary>Writes the value, creating the key when missing.</summary>
        public static void SetRegistryValue(RegistryHive hive, string subKey, string name, object value)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }
    }
}
