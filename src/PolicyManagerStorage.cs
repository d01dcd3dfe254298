using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Wave.Configuration
{
	public interface ISettingsManager
	{
		//These functions operate on the registry value, not the policies.
		object GetValue(string value, System.TypeCode type);
		object[] GetValues(string value, System.TypeCode type);

		void SetValue(string value, System.TypeCode type, object tvalue);
		void SetValues(string value, System.TypeCode type, object[] tvalues);

		bool IsMutable(string key, System.TypeCode type);
	}

	internal class RegistrySettingsManager : ISettingsManager
	{
		private readonly string strSubkey;
		private readonly RegistryKey rkCurrentKey;

		public static string CompanyProductRegPath() 
		{
			// The path comes from the calling application's company and product names, not from
			// the policy files.
			return Application.CompanyName + "\\" + Application.ProductName;
		}

		public static string SoftwareCompanyProductRegPath() 
		{
			return "Software\\" + CompanyProductRegPath();
		}

		public static string SoftwarePoliciesCompanyProductRegPath() 
		{
			return "Software\\Policies\\" + CompanyProductRegPath();
		}

		public RegistrySettingsManager() : this(SoftwareCompanyProductRegPath()) 
		{
		}

		/// <summary>
		/// Without an explicit root the key is opened under HKEY_LOCAL_MACHINE.
		/// </summary>
		public RegistrySettingsManager(string strKey) : this(strKey, Registry.LocalMachine) 
		{
		}

		public RegistrySettingsManager(string strKey, RegistryKey rk) 
		{
			strSubkey = strKey;
			rkCurrentKey = rk;
		}

		public object GetValue(string v, System.TypeCode type) 
		{
			// The subkey is opened read-only on each call; a missing key or value throws rather
			// than returning null.
			RegistryKey key = rkCurrentKey.OpenSubKey(strSubkey);
			if (key == null) {
				throw new Exception("Registry value not found.");
			}

			object res = key.GetValue(v, null);
			key.Close();
			if (res == null) {
				throw new Exception("Registry value not found.");
			}

			// Convert.ChangeType turns, for example, the stored string "5" into 5 for Int32; text
			// it cannot parse throws FormatException.
			return Convert.ChangeType(res, type);
		}

		public object[] GetValues(string v, System.TypeCode type) 
		{
			return null;
		}

		public void SetValue(string v, System.TypeCode type, object tvalue) 
		{
			// CreateSubKey opens the key for writing and creates it if it is missing.
			RegistryKey key = rkCurrentKey.CreateSubKey(strSubkey);
			if (key == null) {
				return;
			}

			// A null tvalue converted to a value type such as Int32 throws here.
			key.SetValue(v, Convert.ChangeType(tvalue, type));
			key.Close();
		}

		public void SetValues(string v, System.TypeCode type, object[] tvalues) 
		{
		}

		public bool IsMutable(string key, System.TypeCode type) 
		{
			string path = rkCurrentKey.Name + "\\" + strSubkey + "\\" + key;
			try {
				// The demand throws where the caller lacks the right, and so does the constructor
				// on a malformed path.
				RegistryPermission permission = new RegistryPermission(RegistryPermissionAccess.AllAccess, path);
				permission.Demand();
				return true;
			}
			catch(Exception) {
				return false;
			}
		}
	}

	[Guid("2C784EF8-8317-4fd1-A7E2-CBA35EFBCED5")]
	public class SimplePolicyManager : ISimplePolicyManager
	{
		//This is the core policy manager object.
		private PolicyManager manager;
		
		//Allocates the manager.
		public SimplePolicyManager() 
		{
			manager = new PolicyManager();	
		}
				
		//Returns the best (lowest ranking) value for the key named 'key', in the 'application' policy collection.
		//Note that the user registry is checked last, hence the user can't override anything.
		//This throws an exception if the key doesn't exist.
		public object GetValue(string application, string key) 
		{
			PolicyCollection p = manager.GetPolicyCollection(application, PolicyManager.Scope.BOTH);
			// Throws if the key is missing from both the machine and the user sets.
			Policy policy = p[key];
			return policy.Value;
		}

		//Sets a value - exact type isn't checked, should throw an exception if its wrong.
		//Throws if the policy doesn't exist.
		public void SetValue(string application, string key, object v) 
		{
			PolicyCollection p = manager.GetPolicyCollection(application, PolicyManager.Scope.USER);
			Policy policy = p[key];
			// Casting v throws InvalidCastException when its runtime type does not match the
			// policy type.
			if (policy.Type == PolicyManager.TypeCode.BOOLEAN) {
				((BooleanPolicy)policy).Value = (bool)v;
			} else if (policy.Type == PolicyManager.TypeCode.INTEGER) {
				((IntegerPolicy)policy).Value = (int)v;
			} else {
				((StringPolicy)policy).Value = (string)v;
			}
		}

		//Checks to see if the machine value for 'key' is overridden. Returns false if the machine
		//value is null, throws if the policy doesn't exist.
		public bool IsOverridden(string application, string key) {
			PolicyCollection p = manager.GetPolicyCollection(application, PolicyManager.Scope.MACHINE);
			return p[key].Value != null;
		}
	}
}
