// Stand-in for the hosts this machine lacks: IIS's metabase as ADSI shows it (System.DirectoryServices, IIS:// paths)
// and the Windows service control manager (System.ServiceProcess), with only the members that C1VirtualDirectory calls.
// Their state lasts between runs in MetaBase.xml and Services.txt, beside this assembly or in the folder that
// the environment variable IISHOST_STATE names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml.Linq;

namespace IisHost
{
	static class State
	{
		public static string File(string name)
		{
			string dir = Environment.GetEnvironmentVariable("IISHOST_STATE");
			return Path.Combine(string.IsNullOrEmpty(dir) ? Path.GetDirectoryName(typeof(State).Assembly.Location) : dir, name);
		}
	}

	// a value of IIS's MimeMap property: a COM object of the type IISMimeType (Guid 9036B027-...), with Extension and MimeType
	class MimeMapValue : RealProxy, IRemotingTypeInfo
	{
		static readonly Guid iisMimeType = new Guid("9036B027-A780-11D0-9B3D-0080C710EF95");
		public string Extension;
		public string MimeType;

		MimeMapValue() : base(typeof(MarshalByRefObject))
		{
		}

		public static object Create(string extension, string mimeType)
		{
			return new MimeMapValue { Extension = extension, MimeType = mimeType }.GetTransparentProxy();
		}

		public string TypeName { get; set; }

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType.GUID == iisMimeType;
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			object ret = null;
			switch (call.MethodName)
			{
				case "get_Extension": ret = Extension; break;
				case "set_Extension": Extension = (string)call.Args[0]; break;
				case "get_MimeType": ret = MimeType; break;
				case "set_MimeType": MimeType = (string)call.Args[0]; break;
				// values are found by reference
				case "Equals": ret = call.Args[0] == GetTransparentProxy(); break;
				case "GetHashCode": ret = GetHashCode(); break;
				default: ret = Extension + "," + MimeType; break;
			}
			return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
		}
	}
}

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		const string prefix = "IIS://localhost/";
		string path;
		bool isNew;
		internal string KeyType;
		PropertyCollection properties;

		public DirectoryEntry(string path)
		{
			if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new COMException("Invalid syntax: " + path, unchecked((int)0x800401E4));
			this.path = path.Substring(prefix.Length).Trim('/');
		}

		DirectoryEntry(string path, string keyType, bool isNew)
		{
			this.path = path;
			KeyType = keyType;
			this.isNew = isNew;
		}

		internal static XDocument Load()
		{
			return XDocument.Load(IisHost.State.File("MetaBase.xml"));
		}

		internal static void Save(XDocument metabase)
		{
			metabase.Save(IisHost.State.File("MetaBase.xml"));
		}

		// keys match their path without regard to case, as in IIS
		static bool Under(XElement key, string path, bool withSubkeys)
		{
			string location = (string)key.Attribute("Location");
			return string.Equals(location, path, StringComparison.OrdinalIgnoreCase)
				|| withSubkeys && location.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);
		}

		XElement Key(XDocument metabase)
		{
			XElement key = metabase.Root.Elements("Key").FirstOrDefault(k => Under(k, path, false));
			if (key == null && !isNew)
				throw new COMException("The system cannot find the path specified: " + prefix + path, unchecked((int)0x80070003));
			return key;
		}

		public void RefreshCache()
		{
			XElement key = Key(Load());
			path = (string)key.Attribute("Location");
			KeyType = (string)key.Attribute("KeyType");
			properties = new PropertyCollection(key);
		}

		public PropertyCollection Properties
		{
			get
			{
				if (properties == null && isNew)
					properties = new PropertyCollection(null);
				else if (properties == null)
					RefreshCache();
				return properties;
			}
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		internal DirectoryEntry Child(string name, string keyType, bool isNew)
		{
			return new DirectoryEntry(path + "/" + name, keyType, isNew);
		}

		internal void Remove()
		{
			XDocument metabase = Load();
			Key(metabase);
			metabase.Root.Elements("Key").Where(k => Under(k, path, true)).Remove();
			Save(metabase);
		}

		public void CommitChanges()
		{
			XDocument metabase = Load();
			XElement key = Key(metabase);
			if (key == null)
			{
				key = new XElement("Key", new XAttribute("Location", path), new XAttribute("KeyType", KeyType));
				metabase.Root.Add(key);
				isNew = false;
			}
			if (properties != null)
				properties.Write(key);
			Save(metabase);
		}

		/// <summary>
		/// The real Invoke calls the named method of the ADSI object; this stub accepts only
		/// AppCreate2, throws for any other name, and only caches AppIsolated and AppRoot, which
		/// reach MetaBase.xml at the next CommitChanges.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			if (!string.Equals(methodName, "AppCreate2", StringComparison.OrdinalIgnoreCase))
				throw new COMException("Unknown name: " + methodName, unchecked((int)0x80020006));
			Properties["AppIsolated"].Value = args[0];
			Properties["AppRoot"].Value = "/LM/" + path;
			return null;
		}

		/// <summary>
		/// Close does nothing in this stub; the real DirectoryEntry.Close releases the underlying
		/// ADSI object.
		/// </summary>
		public void Close()
		{
		}
	}

	public class DirectoryEntries
	{
		readonly DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		public DirectoryEntry Find(string name, string schemaClassName)
		{
			DirectoryEntry child = parent.Child(name, null, false);
			child.RefreshCache();
			if (schemaClassName != null && !string.Equals(child.KeyType, schemaClassName, StringComparison.OrdinalIgnoreCase))
				throw new COMException("The object " + name + " is not of the class " + schemaClassName, unchecked((int)0x80005004));
			return child;
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			return parent.Child(name, schemaClassName, true);
		}

		public void Remove(DirectoryEntry entry)
		{
			entry.Remove();
		}
	}

	public class PropertyCollection
	{
		readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		internal PropertyCollection(XElement key)
		{
			if (key == null)
				return;
			foreach (XElement property in key.Elements("Property"))
			{
				foreach (XElement value in property.Elements())
				{
					this[(string)property.Attribute("Name")].Add(value.Name == "MimeType"
						? IisHost.MimeMapValue.Create((string)value.Attribute("Extension"), (string)value.Attribute("MimeType"))
						: Convert.ChangeType(value.Value, Type.GetType("System." + value.Name)));
				}
			}
		}

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				if (!values.ContainsKey(propertyName))
					values[propertyName] = new PropertyValueCollection();
				return values[propertyName];
			}
		}

		internal void Write(XElement key)
		{
			key.Elements("Property").Remove();
			foreach (KeyValuePair<string, PropertyValueCollection> property in values.Where(p => p.Value.Count > 0))
			{
				key.Add(new XElement("Property", new XAttribute("Name", property.Key), property.Value.Cast<object>().Select(value =>
				{
					IisHost.MimeMapValue mime = RemotingServices.IsTransparentProxy(value) ? RemotingServices.GetRealProxy(value) as IisHost.MimeMapValue : null;
					return mime != null
						? new XElement("MimeType", new XAttribute("Extension", mime.Extension), new XAttribute("MimeType", mime.MimeType))
						: new XElement(value.GetType().Name, value);
				})));
			}
		}
	}

	public class PropertyValueCollection : IEnumerable
	{
		readonly List<object> values = new List<object>();

		/// <summary>
		/// Only a setter here; the real PropertyValueCollection.Value can also be read.
		/// </summary>
		public object Value
		{
			set
			{
				values.Clear();
				values.Add(value);
			}
		}

		// the real provider's cache holds an inherited value at [0]: setting [0] of an empty property sets it
		public object this[int index]
		{
			get { return values[index]; }
			set
			{
				if (index == values.Count)
					values.Add(value);
				else
					values[index] = value;
			}
		}

		public int Count
		{
			get { return values.Count; }
		}

		public int Add(object value)
		{
			values.Add(value);
			return values.Count - 1;
		}

		public void Remove(object value)
		{
			values.Remove(value);
		}

		public IEnumerator GetEnumerator()
		{
			return values.GetEnumerator();
		}
	}
}

namespace System.ServiceProcess
{
	/// <summary>
	/// Two of the real enum's seven states; no pending or paused state is ever reported.
	/// </summary>
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	// Services.txt holds a line per installed service: its name and status
	public class ServiceController
	{
		public string MachineName { get; set; }

		public string ServiceName { get; set; }

		int Line(string[] lines)
		{
			for (int i = 0; i < lines.Length; i++)
			{
				if (string.Equals(lines[i].Split(' ')[0], ServiceName, StringComparison.OrdinalIgnoreCase))
					return i;
			}
			throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.");
		}

		/// <summary>
		/// Each read here rereads Services.txt, whereas the real property keeps the value it first
		/// queried until Refresh is called.
		/// </summary>
		public ServiceControllerStatus Status
		{
			get
			{
				string[] lines = File.ReadAllLines(IisHost.State.File("Services.txt"));
				return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), lines[Line(lines)].Split(' ')[1]);
			}
		}

		public bool CanStop
		{
			get { return Status == ServiceControllerStatus.Running; }
		}

		void Set(ServiceControllerStatus status)
		{
			string file = IisHost.State.File("Services.txt");
			string[] lines = File.ReadAllLines(file);
			lines[Line(lines)] = ServiceName + " " + status;
			File.WriteAllLines(file, lines);
		}

		/// <summary>
		/// Stop and Start set the status at once, whereas the real ones only send the request and
		/// return while the service passes through a pending state.
		/// </summary>
		public void Stop()
		{
			Set(ServiceControllerStatus.Stopped);
		}

		public void Start()
		{
			Set(ServiceControllerStatus.Running);
		}

		/// <summary>
		/// On expiry the real WaitForStatus throws System.ServiceProcess.TimeoutException; here the
		/// name resolves to System.TimeoutException, a different type.
		/// </summary>
		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime end = DateTime.UtcNow + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.UtcNow > end)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(250);
			}
		}
	}
}
