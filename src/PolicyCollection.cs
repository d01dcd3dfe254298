/*
 * Holds Policy objects and looks them up by key with a linear scan. The first policy whose key
 * matches is returned, and a key that is not present throws.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Wave.Configuration {
	[Guid("D60D5EF7-077E-476a-80B0-04C1F1B06A1F")]
	public class PolicyCollection : CollectionBase, ICollection, IEnumerable
	{
		public PolicyCollection() {
		}

		public Policy this [string key] {
			get {
				foreach(Policy p in InnerList) {
					if (p.Key == key){ 
						return p;
					}
				}
					
				// PolicyManager.GetPolicyCollection catches this exception to detect that a key is
				// absent.
				throw new Exception("Invalid index");
			}		
		}

		public bool IsSynchronized {
			get {
				return false;
			}
		}
		
		public int Count {
			get {
				return base.Count;
			}
		}

		public void CopyTo(Array array, int index) {
		}

		public object SyncRoot {
			get {
				return null;
			}
		}

		public int Add(Policy policy) {
			return InnerList.Add(policy);
		}
		
		public void Remove(Policy policy) {
			InnerList.Remove(policy);
		}
		
		new public IEnumerator GetEnumerator() {
			return base.GetEnumerator();
		}
	}
}
