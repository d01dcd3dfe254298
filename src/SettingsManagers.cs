using System;
using System.Configuration;
using Microsoft.Win32;

namespace Wave.Configuration
{
	//The configuration file that a ConfigFileSettingsManager reads and writes.
	enum Type
	{
		AppStartupConfigFile,
		UserSettingsFile
	}

	//The appSettings section of the application startup configuration file.
	class AppSettingsManager
	{
		private static AppSettingsManager manager;
		internal readonly System.Configuration.Configuration config;

		protected AppSettingsManager(ConfigurationUserLevel level)
		{
			config = ConfigurationManager.OpenExeConfiguration(level);
		}

		public static AppSettingsManager GetManager()
		{
			if (manager == null) {
				manager = new AppSettingsManager(ConfigurationUserLevel.None);
			}
			return manager;
		}

		public bool KeyExists(string key)
		{
			return config.AppSettings.Settings[key] != null;
		}

		public string GetValue(string key)
		{
			KeyValueConfigurationElement element = config.AppSettings.Settings[key];
			return element == null ? null : element.Value;
		}

		//Returns null where the key is missing.
		public object GetValue(string key, TypeCode type)
		{
			string value = GetValue(key);
			return value == null ? null : Convert.ChangeType(value, type);
		}

		public void AddValue(string key, object value)
		{
			config.AppSettings.Settings.Add(key, Convert.ToString(value));
		}

		public void Replace(string key, object oldValue, object newValue)
		{
			config.AppSettings.Settings[key].Value = Convert.ToString(newValue);
		}

		public void Save()
		{
			config.Save(ConfigurationSaveMode.Modified);
		}
	}

	//The appSettings section of the user settings file.
	class UserSettingsManager : AppSettingsManager
	{
		private static UserSettingsManager manager;

		private UserSettingsManager() : base(ConfigurationUserLevel.PerUserRoamingAndLocal)
		{
		}

		public static new UserSettingsManager GetManager()
		{
			if (manager == null) {
				manager = new UserSettingsManager();
			}
			return manager;
		}
	}

	//The policy key of the registry for one scope, with the configuration file of that scope behind it.
	public class ComboSettingsManager : ISettingsManager
	{
		private readonly PolicyManager.Scope scope;
		private readonly RegistryKey root;
		private readonly string path;
		private readonly RegistrySettingsManager registry;
		private readonly ConfigFileSettingsManager configFile;

		public ComboSettingsManager(string company, string application, string executable, PolicyManager.Scope scope)
		{
			this.scope = scope;
			path = "Software\\Policies\\" + company + "\\" + application;
			if (scope == PolicyManager.Scope.MACHINE) {
				root = Registry.LocalMachine;
				configFile = new ConfigFileSettingsManager(Type.AppStartupConfigFile);
			} else {
				root = Registry.CurrentUser;
				configFile = new ConfigFileSettingsManager(Type.UserSettingsFile);
			}
			registry = new RegistrySettingsManager(path, root);
		}

		public PolicyManager.Scope Scope
		{
			get {
				return scope;
			}
		}

		//Throws where neither the registry nor the configuration file holds the value.
		public object GetValue(string value, System.TypeCode type)
		{
			object res;
			try {
				res = registry.GetValue(value, System.TypeCode.String);
			}
			catch(Exception) {
				res = configFile.GetValue(value, System.TypeCode.String);
			}
			if (res == null) {
				throw new Exception("Setting value not found.");
			}

			// BooleanPolicy stores booleans as "yes" / "no".
			if (type == System.TypeCode.Boolean && (res.Equals("yes") || res.Equals("no"))) {
				return res.Equals("yes");
			}
			return Convert.ChangeType(res, type);
		}

		public object[] GetValues(string value, System.TypeCode type)
		{
			return null;
		}

		//A null value deletes the registry value.
		public void SetValue(string value, System.TypeCode type, object tvalue)
		{
			if (tvalue == null) {
				RegistryKey key = root.OpenSubKey(path, true);
				if (key != null) {
					key.DeleteValue(value, false);
					key.Close();
				}
				return;
			}

			// "yes" / "no" are kept as strings: the registry store cannot convert them to a bool.
			registry.SetValue(value, type == System.TypeCode.Boolean ? System.TypeCode.String : type, tvalue);
		}

		public void SetValues(string value, System.TypeCode type, object[] tvalues)
		{
		}

		public bool IsMutable(string key, System.TypeCode type)
		{
			return registry.IsMutable(key, type);
		}
	}
}
