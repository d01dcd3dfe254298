/*
 * Wraps one named setting held by an ISettingsManager, with subclasses for boolean, string and
 * integer values. Each keeps the value read at construction in _value and asks the manager then
 * whether the key may be changed. Setting Value updates both the cached value and the store, while
 * reading Value never goes back to the store. Booleans are written as the strings yes and no.
 */
using System;

namespace Wave.Configuration {
	// Contains a single policy / setting.
	public abstract class Policy {
		protected PolicyManager.TypeCode _code;
		protected object _value;
		protected string _key;
		protected PolicyManager.Scope _scope;
		protected ISettingsManager _manager;
		protected bool _mutable;

		public PolicyManager.Scope Scope {
			get {
				// This cast only succeeds for managers that are ComboSettingsManager instances,
				// which is what PolicyManager passes in. Any other ISettingsManager makes it throw
				// InvalidCastException.
				return ((ComboSettingsManager)_manager).Scope;
			}
		}

		public object Value {
			get {
				return _value;
			}
		}

		public string Key {
			get {
				return _key;
			}
		}

		public PolicyManager.TypeCode Type {
			get {
				return _code;
			}
		}

		public Policy(ISettingsManager manager, object value, string key, PolicyManager.TypeCode code) {
			_manager = manager;
			_code = code;
			// value is null when the stored value could not be read, and a null Value marks a
			// setting with nothing set.
			_value = value;
			_key = key;
			// This is only a base default: each subclass constructor overwrites it with the
			// manager's IsMutable answer for the key and type.
			_mutable = true;
		}

		public override string ToString() {
			return _key;
		}

		public bool Mutable {
			get {
				return _mutable;
			}
		}
		
		/// <summary>
		/// Remove writes a null string for the key through the manager. The cached _value is left
		/// as it was.
		/// </summary>
		public void Remove() {
			_manager.SetValue(_key, System.TypeCode.String, null);
		}
	}

	public class BooleanPolicy : Policy {
		public BooleanPolicy(ISettingsManager m, bool v, string n) : 
			base(m, v, n, PolicyManager.TypeCode.BOOLEAN) {
			_mutable = m.IsMutable(_key, System.TypeCode.Boolean);
		}

		public BooleanPolicy(ISettingsManager m, string n) : 
			base(m, null, n, PolicyManager.TypeCode.BOOLEAN) {
			_mutable = m.IsMutable(_key, System.TypeCode.Boolean);
		}

		public bool Value
		{
			get {
				// Unboxing a null _value throws, so on a setting with nothing set this getter
				// fails. The same holds for IntegerPolicy.
				return (bool)_value;
			}
			set {
				_value = value;

				// Are we writing "yes" or "no" or something else?
				if (value) {
					_manager.SetValue(_key, System.TypeCode.Boolean, "yes");
				} else {
					_manager.SetValue(_key, System.TypeCode.Boolean, "no");
				}
			}
		}
	}

	public class StringPolicy : Policy {
		public StringPolicy(ISettingsManager m, string v, string n) : 
			base(m, v, n, PolicyManager.TypeCode.STRING) {
			_mutable = m.IsMutable(_key, System.TypeCode.String);
		}

		
		public StringPolicy(ISettingsManager m, string n) : 
			base(m, null, n, PolicyManager.TypeCode.STRING) {
			_mutable = m.IsMutable(_key, System.TypeCode.String);
		}

		public string Value
		{
			get {
				return (string)_value;
			}
			set {
				_value = value;
				_manager.SetValue(_key, System.TypeCode.String, value);
			}
		}
	}

	public class IntegerPolicy : Policy {
		public IntegerPolicy(ISettingsManager m, int v, string n) : 
			base(m, v, n, PolicyManager.TypeCode.INTEGER) {
			_mutable = m.IsMutable(_key, System.TypeCode.Int32);
		}
		
		public IntegerPolicy(ISettingsManager m, string n) : 
			base(m, null, n, PolicyManager.TypeCode.INTEGER) {
			_mutable = m.IsMutable(_key, System.TypeCode.Int32);
		}

		public int Value
		{
			get {
				return (int)_value;
			}
			set {
				_value = value;
				_manager.SetValue(_key, System.TypeCode.Int32, value);
			}
		}
	}
}
