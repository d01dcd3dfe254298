using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace Wave.Configuration.Admin {
	//The class of a definition file: whose registry scope its policies live in.
	public enum CLASS {
		MACHINE,
		USER
	}

	//The TYPE attribute of a PART, as in the administrative-template format.
	public enum PARTTYPE {
		CHECKBOX,
		COMBOBOX,
		DROPDOWNLIST,
		EDITTEXT,
		LISTBOX,
		NUMERIC,
		TEXT
	}

	//One POLICY element of a definition file.
	public class PolicyDefinition {
		public POLICY POLICY;

		public PolicyDefinition(POLICY policy) {
			POLICY = policy;
		}
	}

	//The policy definitions of one application and class, read from one definition file.
	public class PolicyDefinitionCollection : CollectionBase {
		public string ApplicationName;
		public string ExecutableName;
		public CLASS CLASS;

		public int Add(PolicyDefinition definition) {
			return InnerList.Add(definition);
		}
	}

	//Reads the DomainRoot of one definition file.
	public class DeserialConfigData {
		private XmlSerializer _serializer;

		public DeserialConfigData() {
			_serializer = new XmlSerializer(typeof(DomainRoot));
		}

		public object Read_DomainRoot(XmlReader reader) {
			return _serializer.Deserialize(reader);
		}
	}
}
