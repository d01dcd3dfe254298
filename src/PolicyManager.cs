/*
 * Turns the definitions from PolicyAdministrator into collections of live Policy objects for one
 * application. The constructor indexes the definition collections by application name, with one
 * table per scope. Each GetPolicyCollection call builds new policies and reads current values
 * through a new ComboSettingsManager for that scope, so repeated calls re-read storage. For
 * Scope.BOTH the machine settings come first, and user settings fill only keys that are missing or
 * unset at machine level.
 */
using System;
using System.Collections;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Wave.Configuration {
	// This class is the interface between the policy system and the program.
	[Guid("265EE2EB-6169-4081-9F37-3A59E9611460")]
	public class PolicyManager : IPolicyManager 
	{
		public enum Scope 
		{
			USER = 0,
			MACHINE = 1,
			BOTH = 2
		}

		public enum TypeCode 
		{ 
			BOOLEAN = 0,
			STRING = 1, 
			INTEGER = 2 
		}

		private Hashtable _machine_hash;
		private Hashtable _user_hash;
		private Hashtable _user_policy_definitions;
		private Hashtable _machine_policy_definitions;

		public PolicyManager() 
		{
			_machine_hash = new Hashtable();
			_user_hash = new Hashtable();
			_user_policy_definitions = new Hashtable();
			_machine_policy_definitions = new Hashtable();

			try {
				// Any exception while loading or grouping is logged below. The tables keep
				// whatever was added before the failure, and lookups for applications that were
				// not added then throw.
				Admin.PolicyAdministrator admin = new Admin.PolicyAdministrator();
				
				Admin.PolicyDefinitionCollection[] user_policies = admin.GetUserPolicyDefinitionCollections();
				for(int i = 0; i < user_policies.Length; i++) {
					// Of two collections with the same application name, the first loaded is kept.
					if (!_user_policy_definitions.ContainsKey(user_policies[i].ApplicationName)) {
						_user_policy_definitions.Add(user_policies[i].ApplicationName, user_policies[i]);
					}
				}
				
				Admin.PolicyDefinitionCollection[] machine_policies = admin.GetMachinePolicyDefinitionCollections();
				for(int i = 0; i < machine_policies.Length; i++) {
					if (!_machine_policy_definitions.ContainsKey(machine_policies[i].ApplicationName)) {
						_machine_policy_definitions.Add(machine_policies[i].ApplicationName, machine_policies[i]);
					}
				}
			}
			catch(Exception e) {
				EventLog.WriteEntry("Wave TCG Client Services", "Failed processing policies, error message: " + e.Message, EventLogEntryType.Error, 201);
			}
		}
		
		private PolicyCollection GetUserPolicyCollection(string application) {
			// For an application not in the table, definitions is null and the next line throws
			// NullReferenceException.
			Admin.PolicyDefinitionCollection definitions = _user_policy_definitions[application] as Admin.PolicyDefinitionCollection;
			ISettingsManager manager = new ComboSettingsManager("Wave Systems Corp", definitions.ApplicationName, definitions.ExecutableName, PolicyManager.Scope.USER);
			
			PolicyCollection coll = new PolicyCollection();
			foreach(Admin.PolicyDefinition def in definitions) {
				Policy[] arr = CreatePoliciesFromPolicyDefinition(def, manager);
				for(int i = 0; i < arr.Length; i++) {
					coll.Add(arr[i]);
				}
			}
			
			return coll;
		}

		private PolicyCollection GetMachinePolicyCollection(string application) {
			Admin.PolicyDefinitionCollection definitions = _machine_policy_definitions[application] as Admin.PolicyDefinitionCollection;
			ISettingsManager manager = new ComboSettingsManager("Wave Systems Corp", definitions.ApplicationName, definitions.ExecutableName, PolicyManager.Scope.MACHINE);
			
			PolicyCollection coll = new PolicyCollection();
			foreach(Admin.PolicyDefinition def in definitions) {
				Policy[] arr = CreatePoliciesFromPolicyDefinition(def, manager);
				for(int i = 0; i < arr.Length; i++) {
					coll.Add(arr[i]);
				}
			}

			return coll;
		}
		
		private Policy[] CreatePoliciesFromPolicyDefinition(Admin.PolicyDefinition definition, ISettingsManager manager) {
			ArrayList policies = new ArrayList();

			Policy policy;
			// A POLICY yields at most one setting from its own VALUENAME, followed by one per PART
			// with a recognised WAVETYPE, in PART order.
			if (definition.POLICY.VALUENAME != null) {
				policy = CreatePolicy(manager, definition.POLICY.VALUENAME.TYPE, definition.POLICY.WAVETYPE);
				if (policy != null) {
					policies.Add(policy);
				}
			}

			if (definition.POLICY.PART != null) {
				foreach(Admin.PART p in definition.POLICY.PART) {
					// This line requires every PART to carry a VALUENAME; a PART without one
					// throws here.
					policy = CreatePolicy(manager, p.VALUENAME.TYPE, p.WAVETYPE);
					if (policy != null) {
						policies.Add(policy);
					}
				}
			}
			
			Policy[] res = new Policy[policies.Count];
			for(int i = 0; i < policies.Count; i++)
				res[i] = policies[i] as Policy;
			return res;
		}
		
		/// <summary>
		/// An unknown or missing type returns null, and the caller leaves that policy out.
		/// </summary>
		private Policy CreatePolicy(ISettingsManager manager, string name, string type) {
			Policy res = null;
			switch(type) {
				case "BOOLEAN": 
					try {
						// If reading fails or the value does not unbox to bool, the catch still
						// creates the policy, but with a null value. An example is
						// RegistrySettingsManager throwing for a missing key or value. The setting
						// is listed but unset.
						res = new BooleanPolicy(manager,(bool)manager.GetValue(name, System.TypeCode.Boolean), name);
					}
					catch {
						res = new BooleanPolicy(manager, name);
					}
					break;
				case "INTEGER": 
					try {
						res = new IntegerPolicy(manager, (int)manager.GetValue(name, System.TypeCode.Int32), name);
					}
					catch {
						res = new IntegerPolicy(manager, name);
					}
					break;
				case "STRING":
					try {
						res = new StringPolicy(manager, (string)manager.GetValue(name, System.TypeCode.String), name);
					}
					catch {
						res = new StringPolicy(manager, name);
					}
					break;
			}
			
			return res;
		}

		public PolicyCollection GetPolicyCollection(string application, PolicyManager.Scope scope) {
			if (scope == Scope.USER) {
				return GetUserPolicyCollection(application);
			} else if (scope == Scope.MACHINE) {
				return GetMachinePolicyCollection(application);
			}
			
			PolicyCollection users = null;

			// A failure on the user side is swallowed, so BOTH still returns the machine settings.
			// A failure on the machine side below propagates to the caller.
			try {
				users = GetUserPolicyCollection(application);
			} catch {
			}

			PolicyCollection machines = GetMachinePolicyCollection(application);
			PolicyCollection finalcol = new PolicyCollection();

			foreach(Policy p in machines) {
				finalcol.Add(p);
			}

			if (users != null) {
				foreach(Policy u in users) {
					Policy m = null;
					try {
						// The indexer throws for a missing key; the empty catch turns that into m
						// == null.
						m = finalcol[u.Key];
					} catch {
					}
					if (m == null) {
						finalcol.Add(u);
					} else {
						// Example: machine has A=null and B=true, and the user has A="x" and C=5.
						// The result is B, then A from the user, then C. A replaced entry moves to
						// the end.
						if (m.Value == null) {
							finalcol.Remove(m);
							finalcol.Add(u);
						}
					}
				}
			}

			return finalcol;
		}
	}
}
