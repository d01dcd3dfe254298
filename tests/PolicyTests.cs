/*
 * Tests policy definition loading, the typed policy collections of each scope, the BOTH merge,
 * SimplePolicyManager reads, writes and overrides, Remove, and the configuration-file fallback.
 * Before each test the constructor writes user, machine and broken definition files, and Dispose
 * deletes them with both registry policy keys. Tests seed values straight into the registry
 * through Store, then read them back through the library.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Wave.Configuration;
using Wave.Configuration.Admin;
using Xunit;

// The tests share the policy folder, the registry and the configuration files: they stay in this
// one class, which xunit runs in sequence, and each removes what it wrote.
public class PolicyTests : IDisposable {
	const string App = "WaveTest";
	/// <summary>
	/// Values stored under this key in either hive are the ones the assertions expect the library
	/// to read back.
	/// </summary>
	const string RegPath = @"Software\Policies\Wave Systems Corp\" + App;
	static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Wave Systems Corp\Common\policies";

	public PolicyTests() {
		Directory.CreateDirectory(Folder);
		File.WriteAllText(Folder + @"\WaveTest-user.xml", Definition("USER"));
		File.WriteAllText(Folder + @"\WaveTest-machine.xml", Definition("MACHINE"));
		// The truncated XML stays present for every test, so loading has to cope with an
		// unreadable file.
		File.WriteAllText(Folder + @"\WaveTest-broken.xml", "<DomainRoot><CLASS>USER</CLASS><CATEGORY");
	}

	public void Dispose() {
		// The empty and copy files are written by single tests only; File.Delete does not throw
		// for a missing file, so all five are listed each time.
		foreach (string f in new[] { "user", "machine", "broken", "empty", "copy" })
			File.Delete(Folder + @"\WaveTest-" + f + ".xml");
		// With false, a test that stored nothing leaves no missing key to fail teardown.
		Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
		Registry.LocalMachine.DeleteSubKeyTree(RegPath, false);
	}

	/// <summary>
	/// Tests look policies up by the name inside VALUENAME (WaveTestFlag, WaveTestCount,
	/// WaveTestName) and list definitions by POLICY NAME. The inner CATEGORY name is the
	/// application, and EXENAME gives ExecutableName. Count sits in a NUMERIC PART typed INTEGER.
	/// </summary>
	static string Definition(string cls) {
		return "<DomainRoot><CLASS>" + cls + "</CLASS><CATEGORY NAME=\"Wave\"><CATEGORY NAME=\"" + App + "\">" +
			"<EXENAME>WaveTest.exe</EXENAME>" +
			"<POLICY NAME=\"Flag\" WAVETYPE=\"BOOLEAN\"><VALUENAME><TYPE>WaveTestFlag</TYPE></VALUENAME></POLICY>" +
			"<POLICY NAME=\"Size\"><PART NAME=\"Count\" TYPE=\"NUMERIC\" WAVETYPE=\"INTEGER\"><VALUENAME><TYPE>WaveTestCount</TYPE></VALUENAME></PART></POLICY>" +
			"<POLICY NAME=\"Name\" WAVETYPE=\"STRING\"><VALUENAME><TYPE>WaveTestName</TYPE></VALUENAME></POLICY>" +
			"</CATEGORY></CATEGORY></DomainRoot>";
	}

	/// <summary>
	/// CreateSubKey opens or creates the key. A string becomes a string value and an int a DWORD.
	/// </summary>
	static void Store(RegistryKey root, string name, object value) {
		using (RegistryKey key = root.CreateSubKey(RegPath))
			key.SetValue(name, value);
	}

	[Fact]
	public void LoadsDefinitionFilesAndSkipsBrokenOne() {
		// A different application whose category holds no policy should give an empty collection.
		File.WriteAllText(Folder + @"\WaveTest-empty.xml", "<DomainRoot><CLASS>USER</CLASS><CATEGORY NAME=\"Wave\"><CATEGORY NAME=\"WaveTestEmpty\"/></CATEGORY></DomainRoot>");
		PolicyAdministrator admin = new PolicyAdministrator();
		// Single demands exactly one collection for the application per class, so the broken file
		// must add nothing.
		PolicyDefinitionCollection user = admin.GetUserPolicyDefinitionCollections().Single(c => c.ApplicationName == App);
		PolicyDefinitionCollection machine = admin.GetMachinePolicyDefinitionCollections().Single(c => c.ApplicationName == App);

		Assert.Equal("WaveTest.exe", user.ExecutableName);
		Assert.Equal(CLASS.MACHINE, machine.CLASS);
		// Definitions keep the order of the file.
		Assert.Equal(new[] { "Flag", "Size", "Name" }, user.Cast<PolicyDefinition>().Select(d => d.POLICY.NAME));
		Assert.Equal(3, machine.Count);
		Assert.Empty(admin.GetUserPolicyDefinitionCollections().Single(c => c.ApplicationName == "WaveTestEmpty"));
	}

	[Fact]
	public void ScopeCollectionHoldsTypedStoredValues() {
		// A second user file for the same application leaves the machine definitions loaded.
		File.WriteAllText(Folder + @"\WaveTest-copy.xml", Definition("USER"));
		// Stored as the string "5", but read as the int 5 below.
		Store(Registry.CurrentUser, "WaveTestCount", "5");
		Store(Registry.CurrentUser, "WaveTestName", "user");

		PolicyCollection user = new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.USER);
		Assert.Equal(3, user.Count);
		Assert.IsType<BooleanPolicy>(user["WaveTestFlag"]);
		// With nothing stored, Value is null, not false.
		Assert.Null(user["WaveTestFlag"].Value);
		Assert.Equal(5, ((IntegerPolicy)user["WaveTestCount"]).Value);
		Assert.Equal("user", ((StringPolicy)user["WaveTestName"]).Value);
		Assert.Equal(PolicyManager.Scope.USER, user["WaveTestName"].Scope);
		Assert.True(user["WaveTestName"].Mutable);

		PolicyCollection machine = new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.MACHINE);
		// Only the user hive was seeded, so the machine scope has no value.
		Assert.Null(machine["WaveTestName"].Value);
		Assert.Equal(PolicyManager.Scope.MACHINE, machine["WaveTestName"].Scope);
	}

	[Fact]
	public void BothTakesSetMachineValueAndUserValueWhereMachineIsNull() {
		Store(Registry.LocalMachine, "WaveTestName", "machine");
		Store(Registry.CurrentUser, "WaveTestName", "user");
		Store(Registry.CurrentUser, "WaveTestCount", 3);

		// Name is in both hives and takes the machine value and scope. Count is only in the user
		// hive and keeps the user value and scope.
		PolicyCollection both = new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.BOTH);
		Assert.Equal(3, both.Count);
		Assert.Equal("machine", both["WaveTestName"].Value);
		Assert.Equal(PolicyManager.Scope.MACHINE, both["WaveTestName"].Scope);
		Assert.Equal(3, both["WaveTestCount"].Value);
		Assert.Equal(PolicyManager.Scope.USER, both["WaveTestCount"].Scope);
	}

	[Fact]
	public void GetValueGivesEffectiveValueAndUnknownKeyThrows() {
		Store(Registry.CurrentUser, "WaveTestName", "user");
		SimplePolicyManager simple = new SimplePolicyManager();

		Assert.Equal("user", simple.GetValue(App, "WaveTestName"));
		Assert.ThrowsAny<Exception>(() => simple.GetValue(App, "NoSuchKey"));
	}

	[Fact]
	public void SetValueStoresTypedUserValues() {
		SimplePolicyManager simple = new SimplePolicyManager();
		// true is written as "yes", which ComboSettingsManager.GetValue turns back into a bool.
		simple.SetValue(App, "WaveTestFlag", true);
		simple.SetValue(App, "WaveTestCount", 7);
		simple.SetValue(App, "WaveTestName", "set");

		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
			Assert.Equal("yes", key.GetValue("WaveTestFlag"));
		// A new manager is used, so the values must come back from storage.
		SimplePolicyManager fresh = new SimplePolicyManager();
		Assert.Equal(true, fresh.GetValue(App, "WaveTestFlag"));
		Assert.Equal(7, fresh.GetValue(App, "WaveTestCount"));
		Assert.Equal("set", fresh.GetValue(App, "WaveTestName"));

		fresh.SetValue(App, "WaveTestFlag", false);
		Assert.Equal(false, new SimplePolicyManager().GetValue(App, "WaveTestFlag"));
		// A string for an integer policy is rejected with InvalidCastException.
		Assert.Throws<InvalidCastException>(() => fresh.SetValue(App, "WaveTestCount", "seven"));
	}

	[Fact]
	public void IsOverriddenWhenMachineValueIsSet() {
		// Overridden depends only on a value existing in the machine hive; "yes" is the stored
		// form of a boolean.
		Assert.False(new SimplePolicyManager().IsOverridden(App, "WaveTestFlag"));
		Store(Registry.LocalMachine, "WaveTestFlag", "yes");
		Assert.True(new SimplePolicyManager().IsOverridden(App, "WaveTestFlag"));
	}

	[Fact]
	public void RemoveClearsStoredValue() {
		Store(Registry.CurrentUser, "WaveTestName", "user");
		new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.USER)["WaveTestName"].Remove();

		// A rereading collection finds the removed value as null.
		Assert.Null(new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.USER)["WaveTestName"].Value);
	}

	[Fact]
	public void ConfigFileValueIsAddedReplacedAndReadBehindRegistry() {
		// The same check runs for each scope: the user settings file behind the USER registry key,
		// and the startup file behind the MACHINE one.
		ConfigFile(Wave.Configuration.Type.UserSettingsFile, UserSettingsManager.GetManager(), PolicyManager.Scope.USER);
		ConfigFile(Wave.Configuration.Type.AppStartupConfigFile, AppSettingsManager.GetManager(), PolicyManager.Scope.MACHINE);
	}

	/// <summary>
	/// The first SetValue adds the key and the second replaces it, so reading 6 proves the replace.
	/// No registry value exists, so PolicyManager must fall back to the file.
	/// </summary>
	static void ConfigFile(Wave.Configuration.Type type, AppSettingsManager store, PolicyManager.Scope scope) {
		ConfigFileSettingsManager file = new ConfigFileSettingsManager(type);
		string path = store.config.FilePath;
		// null records that the file did not exist, so it can be deleted afterwards.
		string before = File.Exists(path) ? File.ReadAllText(path) : null;
		try {
			file.SetValue("WaveTestCount", TypeCode.Int32, 5);
			file.SetValue("WaveTestCount", TypeCode.Int32, 6);
			Assert.Equal(6, file.GetValue("WaveTestCount", TypeCode.Int32));
			Assert.Equal(6, new PolicyManager().GetPolicyCollection(App, scope)["WaveTestCount"].Value);
		} finally {
			// Mono's Save does not write a removal: the file is put back as it was.
			store.config.AppSettings.Settings.Remove("WaveTestCount");
			if (before == null)
				File.Delete(path);
			else
				File.WriteAllText(path, before);
		}
	}
}
