using System;

namespace Wave.Configuration
{
    /// <summary>
    /// Settings manager backed by the application startup configuration file or the user settings file.
    /// </summary>
    class ConfigFileSettingsManager: ISettingsManager
    {
        /// <summary>
        /// Chooses the backing store once at construction. Any value other than
        /// AppStartupConfigFile sends reads and writes to the user settings file.
        /// </summary>
        Type type;
        /// <summary>
        /// With no argument, the manager uses the application startup configuration file.
        /// </summary>
        public ConfigFileSettingsManager() : this(Type.AppStartupConfigFile)
        {
        }

        public ConfigFileSettingsManager(Type type)           
        {
            this.type = type;
        }

        /// <summary>
        /// Returns the value of the key specified. This method should be called only for the key-value pairs supported by the settings provider.
        /// </summary>
        /// <param name="key">Key to be searched in the settings provider</param>
        /// <param name="type">Expected type of the value</param>
        /// <returns>Value stored corresponding to the key specified.</returns>
        /// <remarks>This function should be called only for the key-value pairs supported by the settings provider.</remarks>
        public object GetValue(string key, TypeCode type)
        {
            Object value = null;
            // Only AppStartupConfigFile selects the startup file; every other store value falls
            // through to user settings. The TypeCode is passed on to the chosen manager unchanged.
            if (this.type == Type.AppStartupConfigFile)
            {
                AppSettingsManager appSettings = AppSettingsManager.GetManager();
                value = appSettings.GetValue(key, type);
            }
            else
            {
                UserSettingsManager userSettings = UserSettingsManager.GetManager();
                value = userSettings.GetValue(key, type);
            }

            return value;
        }

        /// <summary>
        /// Returns the list of values of the multi-value key specified. 
        /// This method should be called only for the key-value pairs supported by the settings provider.
        /// </summary>
        /// <param name="key">Key to be searched in the settings provider</param>
        /// <param name="type">Expected type of the value</param>
        /// <returns>Always null; multi-value keys are not supported.</returns>
        /// <remarks>This function should be called only for the key-value pairs supported by the settings provider.</remarks>
        public object[] GetValues(string key, TypeCode type)
        {
            // Callers get null here, not an empty array, so they must check for null before
            // iterating.
            return null;
        }

        /// <summary>
        /// Stores the key-value pair specified in the settings provider. This method should not be called for non-mutable key-value pairs.
        /// </summary>
        /// <param name="key">Key to be added or changed in the settings provider.</param>
        /// <param name="type">Type of the value to be added or changed in the settings provider.</param>
        /// <param name="tvalue">Value to be added or changed in the settings provider.</param>
        /// <remarks>This function should not be called for non-mutable key-value pairs.</remarks>
        public void SetValue(string key, TypeCode type, object tvalue)
        {
            if (this.type == Type.AppStartupConfigFile)
            {
                AppSettingsManager appSettings = AppSettingsManager.GetManager();
                // A key that already exists is replaced, with its current value given as the old
                // one. A missing key is added instead, so writing a new key does not fail.
                if (appSettings.KeyExists(key))
                {
                    appSettings.Replace(key, appSettings.GetValue(key), tvalue);
                }
                else
                {
                    appSettings.AddValue(key, tvalue);
                }
                // The file is saved after every single write, so each SetValue call persists at
                // once. Setting many keys means one save per key.
                appSettings.Save();
            }
            else
            {
                // The user store follows the same replace-or-add-then-save steps as the startup
                // file.
                UserSettingsManager userSettings = UserSettingsManager.GetManager();
                if (userSettings.KeyExists(key))
                {
                    userSettings.Replace(key, userSettings.GetValue(key), tvalue);
                }
                else
                {
                    userSettings.AddValue(key, tvalue);
                }
                userSettings.Save();
            }
        }

        /// <summary>
        /// Stores the multi-value key specified in the settings provider. This method should not be called for non-mutable key-value pairs.
        /// </summary>
        /// <param name="key">Key to be added or changed in the settings provider.</param>
        /// <param name="type">Type of the value to be added or changed in the settings provider.</param>
        /// <param name="tvalues">Values to be added or changed in the settings provider.</param>
        /// <remarks>Multi-value keys are not supported; nothing is stored.</remarks>
        public void SetValues(string key, TypeCode type, object[] tvalues)
        {            
        }

        /// <summary>
        /// Indicates whether the key-val pair indicated by the key-name and type is Mutable or not.
        /// </summary>
        /// <param name="key">Key to be searched in the settings provider.</param>
        /// <param name="type">Expected type of the value.</param>
        /// <returns>True if the key-val pair is mutable</returns>
        /// <remarks>Returns false by default.</remarks>
        public bool IsMutable(string key, TypeCode type)
        {
            // This returns false for every key and type.
            return false;
        }
    }
}
