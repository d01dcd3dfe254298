/*
 * Loads XML policy definition files from a fixed folder under the common application data
 * directory and groups their policies per application into machine-scope and user-scope
 * collections. The upper-case classes are XmlSerializer mappings for those files. Each file
 * deserializes to a DomainRoot whose CLASS picks the scope and whose nested CATEGORY names the
 * application, its executable and its POLICY list. The PolicyAdministrator constructor reads the
 * files once and then builds both sets of collections from the loaded roots, and the getters
 * return those same arrays. Files that fail to open or deserialize are logged to the event log and
 * skipped.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Win32;

namespace Wave.Configuration.Admin {
	//These classes represent a policy definition file.

	[XmlRoot("CATEGORY", Namespace = "", IsNullable = false)]
	public class CATEGORY {
		/// <summary>
		/// The nested CATEGORY element maps to CATEGORY1 because a C# member cannot share its
		/// enclosing class's name. PolicyAdministrator reads the application name, executable and
		/// policies from this nested element, not from the outer one.
		/// </summary>
		[XmlElement("CATEGORY")]
		public CATEGORY CATEGORY1;
		public string KEYNAME;
		public string EXENAME;
		
		[XmlElement("POLICY")]
		public POLICY[] POLICY;
		[XmlAttribute]
		public string NAME;
	}

	[XmlRoot("POLICY", Namespace = "", IsNullable = false)]
	public class POLICY {
		[XmlElement("CULTURE")]
		public CULTURE[] CULTURE;
		[XmlElement("PART")]
		public PART[] PART;
		/// <summary>
		/// The TYPE of VALUENAME is passed to the settings manager as the name of the stored
		/// setting.
		/// </summary>
		public VALUENAME VALUENAME;
		public VALUEON VALUEON;
		public VALUEOFF VALUEOFF;
		public string DEFAULT;
		[XmlAttribute]
		public string NAME;
		/// <summary>
		/// PolicyManager.CreatePolicy matches this whole string against BOOLEAN, INTEGER or STRING,
		/// so a list of several tokens or any other value yields no setting for this policy.
		/// </summary>
		[XmlAttribute(DataType="NMTOKENS")]
		public string WAVETYPE;
		[XmlAttribute]
		public string EXPLAIN;
	}

	[XmlRoot("CULTURE", Namespace = "", IsNullable = false)]
	public class CULTURE {
		[XmlAttribute]
		public string TYPE;
		[XmlAttribute]
		public string ITEMNAME;
		[XmlAttribute]
		public string POLICYNAME;
		[XmlAttribute]
		public string EXPLAIN;
		[XmlAttribute]
		public string PARTNAME;
	}

	[XmlRoot("ITEM", Namespace = "", IsNullable = false)]
	public class ITEM {
		public string NAME;
		[XmlElement("CULTURE")]
		public CULTURE[] CULTURE;
		public string VALUE;
		public string DEFAULT;
		public override string ToString() {
			return NAME;
		}
	}

	[XmlRoot("VALUEOFF", Namespace = "", IsNullable = false)]
	public class VALUEOFF {
		public string TYPE;
		public string VALUE;
	}

	[XmlRoot("VALUEON", Namespace = "", IsNullable = false)]
	public class VALUEON {
		public string TYPE;
		public string VALUE;
	}

	[XmlRoot("VALUENAME", Namespace = "", IsNullable = false)]
	public class VALUENAME {
		public string TYPE;
	}

	[XmlRoot("PART", Namespace = "", IsNullable = false)]
	public class PART {
		[XmlElement("CULTURE")]
		public CULTURE[] CULTURE;
		public VALUENAME VALUENAME;
		public String REQUIRED;
		public string MAXLEN;
		public string EXPANDABLETEXT;
		public string DEFCHECKED;
		public VALUEON VALUEON;
		public VALUEOFF VALUEOFF;
		public string DEFAULT;
		
		[XmlArrayItem(IsNullable=false)]
		public ITEM[] ITEMLIST;
		
		[XmlAttribute]
		public string NAME;
		[XmlAttribute]
		public PARTTYPE TYPE;
		/// <summary>
		/// The REQUIRED attribute is mapped to REQUIRED1 because the REQUIRED element already uses
		/// the field name REQUIRED.
		/// </summary>
		[XmlAttribute("REQUIRED")]
		public string REQUIRED1;
		[XmlAttribute(DataType = "NMTOKEN")]
		public string WAVETYPE;
		[XmlAttribute]
		public string MIN;
		[XmlAttribute]
		public string MAX;
	}

	/// <summary>
	/// The object each definition file deserializes to. CLASS decides whether its policies go to
	/// the machine or the user collections.
	/// </summary>
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class DomainRoot {
		public CLASS CLASS;
		public CATEGORY CATEGORY;
		[XmlArrayItem(IsNullable=false)]
		public STRING[] STRINGS;
	}

	[XmlRoot("STRING", Namespace = "", IsNullable = false)]
	public class STRING {
		public string NAME;
		public string VALUE;
	}

	[XmlRoot("EXPLAIN", Namespace = "", IsNullable = false)]
	public class EXPLAIN {
		[XmlAttribute]
		public string NAME;
		[XmlAttribute]
		public string Explanation;
	}

	[XmlRoot("ITEMLIST", Namespace = "", IsNullable = false)]
	public class ITEMLIST {
		[XmlElement("ITEM")]
		public ITEM[] ITEM;
	}

	[XmlRoot("STRINGS", Namespace = "", IsNullable = false)]
	public class STRINGS {
		[XmlElement("STRING")]
		public STRING[] STRING;
	}

	//This is the top level object that serves as the interface between the policy system and
	//the applications that use it.
	
	public class PolicyAdministrator
	{
		private ArrayList _roots;
		private PolicyDefinitionCollection[] _machine_policies;
		private PolicyDefinitionCollection[] _user_policies;

		public PolicyAdministrator() {
			// _roots must be filled first, because both Create methods below only scan it.
			_roots = EnumeratePolicyDefinitionFiles();
			_machine_policies = CreateMachinePolicyDefinitionCollections();
			_user_policies = CreateUserPolicyDefinitionCollections();
		}

		public PolicyDefinitionCollection[] GetUserPolicyDefinitionCollections() {
			return _user_policies;
		}

		public PolicyDefinitionCollection[] GetMachinePolicyDefinitionCollections() {
			return _machine_policies;
		}

		private ArrayList EnumeratePolicyDefinitionFiles() {
			ArrayList res = new ArrayList();
			string common_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			string vendor_path = common_path + @"\Wave Systems Corp\Common";
			string policy_path = vendor_path + @"\policies";
			DirectoryInfo dir = new DirectoryInfo(policy_path);
			
			if (dir.Exists) {
				DeserialConfigData serializer;
				try {
					serializer = new DeserialConfigData();
				}
				catch(Exception e) {
					// Without a deserializer no file can be read, so the error is logged with
					// event id 110 and the empty list is returned.
					EventLog.WriteEntry("Wave TCG Client Services", e.Message, EventLogEntryType.Error, 110);
					return res;
				}
				
				FileInfo[] files = dir.GetFiles("*.xml");
				foreach(FileInfo f in files) {
					try {
						XmlReaderSettings settings = new XmlReaderSettings();
						// Fragment conformance lets the reader accept input that is not a
						// complete, well-formed XML document.
						settings.ConformanceLevel = ConformanceLevel.Fragment;
						settings.IgnoreWhitespace = true;
						settings.IgnoreComments = true;
						// The reader is closed also when the file does not parse.
						using (XmlReader reader = XmlReader.Create(f.FullName, settings)) {
							DomainRoot policy = (DomainRoot)serializer.Read_DomainRoot(reader);
							res.Add(policy);
						}
					}
					catch(Exception e) {
						// Only this file is dropped; the loop goes on with the remaining files.
						string s = "Error processing config file: " + f.FullName;
						EventLog.WriteEntry("Wave TCG Client Services", s + " Error: " + e.Message, EventLogEntryType.Error, 111);
					}
				}
			}
			
			return res;
		}

		private PolicyDefinitionCollection[] CreateMachinePolicyDefinitionCollections() {
			return CreatePolicyDefinitionCollections(CLASS.MACHINE);
		}

		private PolicyDefinitionCollection[] CreateUserPolicyDefinitionCollections() {
			return CreatePolicyDefinitionCollections(CLASS.USER);
		}
		
		private PolicyDefinitionCollection[] CreatePolicyDefinitionCollections(CLASS type) {
			ArrayList arr = new ArrayList();
			
			foreach(DomainRoot root in _roots) {
				// A root whose CLASS differs is skipped, so each root ends up in at most one of
				// the two arrays.
				if (root.CLASS == type) {
					PolicyDefinitionCollection app = new PolicyDefinitionCollection();
					// A root without a nested CATEGORY throws NullReferenceException here. Nothing
					// in this class catches it, so it leaves the constructor.
					app.ApplicationName = root.CATEGORY.CATEGORY1.NAME;
					app.ExecutableName = root.CATEGORY.CATEGORY1.EXENAME;
					app.CLASS = type;
					
					// A nested CATEGORY with no POLICY elements leaves the array null: the
					// collection stays empty.
					if (root.CATEGORY.CATEGORY1.POLICY != null) {
						foreach(POLICY policy in root.CATEGORY.CATEGORY1.POLICY) {
							PolicyDefinition p = new PolicyDefinition(policy);
							app.Add(p);
						}
					}
					
					arr.Add(app);
				}
			}
			
			// Copying in list order keeps the order in which the files were enumerated.
			PolicyDefinitionCollection[] res = new PolicyDefinitionCollection[arr.Count];
			for(int i = 0; i < arr.Count; i++)
				res[i] = (PolicyDefinitionCollection)arr[i];
			
			return res;
		}
	}
}
