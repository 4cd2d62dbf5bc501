// Stands in for the System.Management WMI client: each request goes to the stand-in's host (Host.cs) at 127.0.0.1:$ESM_WMI_PORT.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Management
{
    /// <summary>WMI result codes (the few the stand-in returns).</summary>
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        NotSupported = unchecked((int)0x8004100C),
        InvalidClass = unchecked((int)0x80041010),
        TransportFailure = unchecked((int)0x80041015),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        InvalidObjectPath = unchecked((int)0x8004103A)
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        public override string ToString() { return Path; }
    }

    public class ManagementScope
    {
        /// <summary>The namespace is not looked at: the host finds classes by name alone.</summary>
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    /// <summary>A set of named values: an instance's properties, or a method's in- or out-parameters.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, object> changed = new Dictionary<string, object>();

        /// <summary>An empty set, filled by the indexer (the stand-in's own use, for in-parameters).</summary>
        internal ManagementBaseObject() { }

        internal ManagementBaseObject(Dictionary<string, object> values)
        {
            foreach (KeyValuePair<string, object> kv in values)
            {
                props[kv.Key] = kv.Value;
            }
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            Fetch();
            object value;
            if (!props.TryGetValue(propertyName, out value))
            {
                throw new ManagementException(ManagementStatus.NotFound, "Not found: property " + propertyName);
            }
            return value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Fetch();
            props[propertyName] = propertyValue;
            changed[propertyName] = propertyValue;
        }

        internal virtual void Fetch() { }

        public virtual void Dispose() { }
    }

    /// <summary>One WMI instance (or, through ManagementClass, a class), addressed by its object path.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal readonly string path;
        private bool fetched;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        internal ManagementObject(Dictionary<string, object> values)
            : base(values)
        {
            path = (string)values["__RELPATH"];
            fetched = true;
        }

        internal override void Fetch()
        {
            if (!fetched)
            {
                Get();
            }
        }

        /// <summary>Reads the instance's properties from the host again.</summary>
        public void Get()
        {
            props = new ManagementBaseObject(Wmi.Client.Call("get", path, null, null, null)[0]).props;
            changed.Clear();
            fetched = true;
        }

        /// <summary>Writes the properties set since the last read.</summary>
        public ManagementPath Put()
        {
            // Only the properties in changed are sent to the host. System.Management's Put writes
            // the whole instance, with every property.
            Wmi.Client.Call("put", path, null, changed, null);
            changed.Clear();
            return new ManagementPath(path);
        }

        /// <summary>Calls a method with positional arguments; out-parameters are written back into args.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            object[] values = args ?? new object[0];
            Dictionary<string, object> result = Wmi.Client.Call("invoke", path, methodName, null, values)[0];
            object[] after = (object[])result["__ARGS"];
            // Every element of args is overwritten with the value as converted for the method,
            // in-parameters included. System.Management writes back only the out-parameters, so an
            // in-argument given as text comes back here in its converted type.
            Array.Copy(after, values, Math.Min(after.Length, values.Length));
            object returnValue;
            result.TryGetValue("ReturnValue", out returnValue);
            return returnValue;
        }

        /// <summary>Calls a method with named in-parameters; returns ReturnValue and the out-parameters.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Dictionary<string, object> result = Wmi.Client.Call("invoke", path, methodName,
                inParameters == null ? new Dictionary<string, object>() : inParameters.props, null)[0];
            result.Remove("__ARGS");
            return new ManagementBaseObject(result);
        }

        /// <summary>The method's in-parameters, to fill and pass to InvokeMethod.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(Wmi.Client.Call("params", path, methodName, null, null)[0]);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path) { }
        /// <summary>
        /// The scope and options are ignored. In System.Management the scope picks the server and
        /// namespace that the class is read from.
        /// </summary>
        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(path) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wmi.Client.Call("enum", path, null, null, null));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items = new List<ManagementBaseObject>();

        internal ManagementObjectCollection(Dictionary<string, object>[] values)
        {
            foreach (Dictionary<string, object> v in values)
            {
                items.Add(new ManagementObject(v));
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString)) { }

        /// <summary>
        /// The scope is ignored, unlike System.Management, which runs the query against the scope's
        /// server and namespace.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Query = query;
        }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wmi.Client.Call("select", Query.QueryString, null, null, null));
        }

        public void Dispose() { }
    }
}

namespace Wmi
{
    using System.Management;

    /// <summary>Sends one request to the host and returns the objects it answered, or throws its error.</summary>
    internal static class Client
    {
        internal static int Port
        {
            get { return int.Parse(Environment.GetEnvironmentVariable("ESM_WMI_PORT") ?? "47135"); }
        }

        internal static Dictionary<string, object>[] Call(string op, string path, string method,
            Dictionary<string, object> named, object[] positional)
        {
            object[] response;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(client.GetStream(), new object[] { op, path, method, named, positional });
                    response = (object[])formatter.Deserialize(client.GetStream());
                }
            }
            catch (SocketException e)
            {
                throw new ManagementException(ManagementStatus.TransportFailure,
                    "The WMI host at 127.0.0.1:" + Port + " is not reachable: " + e.Message);
            }
            if ((int)response[0] != 0)
            {
                throw new ManagementException((ManagementStatus)(int)response[0], (string)response[1]);
            }
            return (Dictionary<string, object>[])response[2];
        }
    }
}
