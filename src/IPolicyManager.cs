/*
 * Two contracts: one returns an application's policies for a scope as a collection, the other
 * gets, sets and checks single keyed values.
 */
using System;

namespace Wave.Configuration {
	public interface IPolicyManager {
		PolicyCollection GetPolicyCollection(string application, PolicyManager.Scope scope);
	}

	public interface ISimplePolicyManager {
		object GetValue(string application, string key);
		void SetValue(string application, string key, object v);
		bool IsOverridden(string application, string key);
	}
}
