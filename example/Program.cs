using System;
using Wave.Configuration;

//Lists the policies of an application, machine and user merged; given a key and a value, it
//first stores that user value.
//Usage: mono Example.exe application [key value]
class Program {
	static void Main(string[] args) {
		string app = args[0];
		SimplePolicyManager simple = new SimplePolicyManager();
		PolicyManager manager = new PolicyManager();

		if (args.Length > 2) {
			Policy policy = manager.GetPolicyCollection(app, PolicyManager.Scope.USER)[args[1]];
			object v = args[2];
			if (policy.Type == PolicyManager.TypeCode.BOOLEAN) {
				v = bool.Parse(args[2]);
			} else if (policy.Type == PolicyManager.TypeCode.INTEGER) {
				v = int.Parse(args[2]);
			}
			simple.SetValue(app, args[1], v);
		}

		foreach(Policy p in manager.GetPolicyCollection(app, PolicyManager.Scope.BOTH)) {
			Console.WriteLine("{0}\t{1}\t{2}\t{3}", p.Key, p.Type, p.Value == null ? "(not set)" : p.Value,
				simple.IsOverridden(app, p.Key) ? "overridden by machine" : "");
		}
	}
}
