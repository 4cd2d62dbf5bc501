// Stands in for the WMI service and provider host: serves the registered provider assemblies' classes and the Win32 classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;

namespace Wmi
{
    /// <summary>
    /// Listens on 127.0.0.1, finds a class by its entity name and answers each request by reflection on the
    /// System.Management.Instrumentation attributes; each connection is served on its own thread.
    /// </summary>
    public sealed class Host : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        private readonly Dictionary<string, Type> classes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener listener;

        private Host(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; private set; }

        /// <summary>
        /// Starts a host on the port (0: a free one) serving the given assemblies' classes, and points this process's
        /// client (ESM_WMI_PORT) at it.
        /// </summary>
        public static Host Start(int port, params Assembly[] assemblies)
        {
            Host host = new Host(port);
            foreach (Assembly assembly in assemblies)
            {
                host.Register(assembly);
            }
            Environment.SetEnvironmentVariable("ESM_WMI_PORT", host.Port.ToString(CultureInfo.InvariantCulture));
            new Thread(host.Accept) { IsBackground = true }.Start();
            return host;
        }

        /// <summary>Serves the WMI classes ([ManagementEntity]) of an assembly.</summary>
        public void Register(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            lock (classes)
            {
                foreach (Type type in types.Where(t => Entity(t) != null))
                {
                    classes[EntityName(type)] = type;
                }
            }
        }

        /// <summary>Serves each assembly registered by DefaultManagementInstaller; one that fails to load is logged and skipped.</summary>
        public void RegisterInstalled()
        {
            foreach (string path in Registration.List())
            {
                try
                {
                    Register(Assembly.LoadFrom(path));
                    Console.WriteLine("serving {0}", path);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("cannot load {0}: {1}", path, e.Message);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>Answers one request: object[] { op, path, method, named values, positional values }.</summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    object[] request = (object[])formatter.Deserialize(client.GetStream());
                    object[] response;
                    try
                    {
                        response = new object[] { 0, null, Handle((string)request[0], (string)request[1], (string)request[2],
                            (Dictionary<string, object>)request[3], (object[])request[4]) };
                    }
                    catch (Exception e)
                    {
                        while (e is TargetInvocationException && e.InnerException != null)
                        {
                            e = e.InnerException;
                        }
                        ManagementException me = e as ManagementException;
                        Console.Error.WriteLine("{0} {1} {2}: {3}", request[0], request[1], request[2], me != null ? e.Message : e.ToString());
                        response = new object[] { (int)(me != null ? me.ErrorCode : ManagementStatus.Failed),
                            me != null ? e.Message : e.GetType().Name + ": " + e.Message, null };
                    }
                    formatter.Serialize(client.GetStream(), response);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection dropped: {0}", e.Message);
            }
        }

        private static Exception Error(ManagementStatus status, string message)
        {
            return new ManagementException(status, message);
        }

        private Dictionary<string, object>[] Handle(string op, string path, string method,
            Dictionary<string, object> named, object[] positional)
        {
            if (op == "select")
            {
                // Only a bare "select list from Class" is accepted. A where clause or any other
                // WQL clause, which WMI would evaluate, is rejected here with InvalidQuery.
                Match query = Regex.Match(path, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
                if (!query.Success)
                {
                    throw Error(ManagementStatus.InvalidQuery, "Unsupported query: " + path);
                }
                string[] selected = query.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
                Dictionary<string, object>[] all = Enumerate(FindClass(query.Groups[2].Value));
                foreach (Dictionary<string, object> values in all.Where(v => selected[0] != "*"))
                {
                    foreach (string name in values.Keys.Where(n => !n.StartsWith("__") && !selected.Contains(n, StringComparer.OrdinalIgnoreCase)).ToArray())
                    {
                        values.Remove(name);
                    }
                }
                return all;
            }
            string className;
            Dictionary<string, string> keys = ParsePath(path, out className);
            Type type = FindClass(className);
            if (op == "enum")
            {
                return Enumerate(type);
            }
            if (keys == null && (op != "invoke" && op != "params"))
            {
                throw Error(ManagementStatus.InvalidObjectPath, "No instance in the path: " + path);
            }
            // For the Win32 classes only get is served, and put and method calls give
            // NotSupported. In WMI, many Win32 classes define methods that can be called.
            if (type.Namespace == "Wmi.Win32")
            {
                Dictionary<string, object> found = op == "get" ? Enumerate(type).FirstOrDefault(i => keys.All(k => i.ContainsKey(k.Key) &&
                    string.Equals(Convert.ToString(i[k.Key], CultureInfo.InvariantCulture), k.Value, StringComparison.OrdinalIgnoreCase))) : null;
                if (found == null)
                {
                    throw Error(op == "get" ? ManagementStatus.NotFound : ManagementStatus.NotSupported, op + " " + path);
                }
                return new[] { found };
            }
            if (op == "get" || op == "put")
            {
                object instance = Bind(type, keys);
                foreach (KeyValuePair<string, object> kv in named ?? new Dictionary<string, object>())
                {
                    PropertyInfo property = Properties(type).FirstOrDefault(p =>
                        Is<ManagementConfigurationAttribute>(p) && string.Equals(MemberName(p), kv.Key, StringComparison.OrdinalIgnoreCase));
                    if (property == null)
                    {
                        throw Error(ManagementStatus.InvalidParameter, kv.Key + " is not a configuration property of " + className);
                    }
                    property.SetValue(instance, ConvertTo(kv.Value, property.PropertyType), null);
                }
                return new[] { Describe(type, instance) };
            }
            return new[] { Invoke(type, keys, method, op == "params", named, positional) };
        }

        /// <summary>
        /// Calls a [ManagementTask] method, static or on the bound instance, with named or positional arguments;
        /// returns ReturnValue and the out/ref parameters by name, and every argument in __ARGS. "params" lists the in-parameters.
        /// </summary>
        private static Dictionary<string, object> Invoke(Type type, Dictionary<string, string> keys, string method,
            bool listParameters, Dictionary<string, object> named, object[] positional)
        {
            MethodInfo task = type.GetMethods(Members).FirstOrDefault(m =>
                Is<ManagementTaskAttribute>(m) && string.Equals(MemberName(m), method, StringComparison.OrdinalIgnoreCase));
            if (task == null)
            {
                throw Error(ManagementStatus.InvalidMethod, EntityName(type) + " has no method " + method);
            }
            ParameterInfo[] parameters = task.GetParameters();
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (listParameters)
            {
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                {
                    result[p.Name] = null;
                }
                return result;
            }
            if (!task.IsStatic && keys == null)
            {
                throw Error(ManagementStatus.InvalidMethod, method + " is not a static method of " + EntityName(type));
            }
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value = null;
                if (positional != null && i < positional.Length)
                {
                    value = positional[i];
                }
                else if (named != null)
                {
                    named.TryGetValue(parameters[i].Name, out value);
                }
                Type parameterType = parameters[i].ParameterType;
                args[i] = ConvertTo(value, parameterType.IsByRef ? parameterType.GetElementType() : parameterType);
            }
            object returnValue = task.Invoke(task.IsStatic ? null : Bind(type, keys), args);
            if (task.ReturnType != typeof(void))
            {
                result["ReturnValue"] = Plain(returnValue);
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                {
                    result[parameters[i].Name] = Plain(args[i]);
                }
            }
            result["__ARGS"] = args.Select(Plain).ToArray();
            return result;
        }

        /// <summary>
        /// Splits "[\\server\][namespace:]Class[=@ | .Key=value[,Key="value"]]" into the class name and its keys
        /// (empty for "=@", null for a class path).
        /// </summary>
        private static Dictionary<string, string> ParsePath(string path, out string className)
        {
            // Any server and namespace before the colon are dropped, so a class is found by its
            // name alone whatever namespace the path names. WMI resolves the class within that
            // namespace.
            Match match = Regex.Match(path ?? "", @"^(?:[^=""]*:)?(\w+)(?:(=@)|\.(.+))?$");
            if (!match.Success)
            {
                throw Error(ManagementStatus.InvalidObjectPath, "Invalid object path: " + path);
            }
            className = match.Groups[1].Value;
            if (!match.Groups[2].Success && !match.Groups[3].Success)
            {
                return null;
            }
            Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match key in Regex.Matches(match.Groups[3].Value, @"(\w+)=(?:""((?:[^""\\]|\\.)*)""|([^,]*))(?:,|$)"))
            {
                keys[key.Groups[1].Value] = key.Groups[2].Success ? Regex.Unescape(key.Groups[2].Value) : key.Groups[3].Value;
            }
            return keys;
        }

        /// <summary>A registered provider class, else a Win32 class of this host (Win32/*.cs).</summary>
        private Type FindClass(string className)
        {
            Type type;
            lock (classes)
            {
                classes.TryGetValue(className, out type);
            }
            type = type ?? typeof(Host).Assembly.GetType("Wmi.Win32." + className, false, true);
            if (type == null)
            {
                throw Error(ManagementStatus.InvalidClass, "Invalid class: " + className);
            }
            return type;
        }

        /// <summary>Every instance: a Win32 class's Instances(), a provider's [ManagementEnumerator], or a singleton's bind.</summary>
        private static Dictionary<string, object>[] Enumerate(Type type)
        {
            if (type.Namespace == "Wmi.Win32")
            {
                FieldInfo keyField = type.GetField("Keys");
                string[] keys = keyField != null ? (string[])keyField.GetValue(null) : new string[0];
                return ((IEnumerable<Dictionary<string, object>>)type.GetMethod("Instances").Invoke(null, null))
                    .Select(i => Describe(type.Name, i, keys)).ToArray();
            }
            MethodInfo enumerator = type.GetMethods(Members).FirstOrDefault(m => m.IsStatic && Is<ManagementEnumeratorAttribute>(m));
            IEnumerable instances = enumerator != null ? (IEnumerable)enumerator.Invoke(null, null)
                : Entity(type).Singleton ? new[] { Bind(type, new Dictionary<string, string>()) } : null;
            return (instances ?? new object[0]).Cast<object>().Select(i => Describe(type, i)).ToArray();
        }

        private static ManagementEntityAttribute Entity(Type type)
        {
            return (ManagementEntityAttribute)Attribute.GetCustomAttribute(type, typeof(ManagementEntityAttribute), false);
        }

        private static string EntityName(Type type)
        {
            return Entity(type) != null && Entity(type).Name != null ? Entity(type).Name : type.Name;
        }

        /// <summary>Calls the class's [ManagementBind] method with the path's key values, matched by parameter name.</summary>
        private static object Bind(Type type, Dictionary<string, string> keys)
        {
            MethodInfo bind = type.GetMethods(Members).FirstOrDefault(m => m.IsStatic && Is<ManagementBindAttribute>(m));
            if (bind == null)
            {
                throw Error(ManagementStatus.NotSupported, EntityName(type) + " has no [ManagementBind] method");
            }
            ParameterInfo[] parameters = bind.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                string value;
                if (!keys.TryGetValue(parameters[i].Name, out value))
                {
                    if (keys.Count != parameters.Length)
                    {
                        throw Error(ManagementStatus.InvalidObjectPath, "The path gives no value for the key " + parameters[i].Name);
                    }
                    value = keys.Values.ElementAt(i);
                }
                args[i] = ConvertTo(value, parameters[i].ParameterType);
            }
            object instance = bind.Invoke(null, args);
            if (instance == null)
            {
                throw Error(ManagementStatus.NotFound, "Not found: " + EntityName(type));
            }
            return instance;
        }

        private static IEnumerable<PropertyInfo> Properties(Type type)
        {
            return type.GetProperties(Members).Where(p => Is<ManagementKeyAttribute>(p) ||
                Is<ManagementProbeAttribute>(p) || Is<ManagementConfigurationAttribute>(p));
        }

        /// <summary>The instance's key, probe and configuration properties.</summary>
        private static Dictionary<string, object> Describe(Type type, object instance)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (PropertyInfo property in Properties(type))
            {
                values[MemberName(property)] = Plain(property.GetValue(instance, null));
            }
            return Describe(EntityName(type), values, Properties(type).Where(Is<ManagementKeyAttribute>).Select(MemberName).ToArray());
        }

        /// <summary>Adds __CLASS and __RELPATH (Class=@, or Class.Key=value,Key="text") before the properties.</summary>
        private static Dictionary<string, object> Describe(string className, Dictionary<string, object> properties, string[] keys)
        {
            string path = className + (keys.Length == 0 ? "=@" : "." + string.Join(",", keys.Select(k => k + "=" + (properties[k] is string
                ? "\"" + ((string)properties[k]).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\""
                : Convert.ToString(properties[k], CultureInfo.InvariantCulture)))));
            // Only __CLASS and __RELPATH are set. WMI also gives each instance system properties
            // such as __PATH, __NAMESPACE and __SERVER, which read as not found here.
            Dictionary<string, object> values = new Dictionary<string, object> { { "__CLASS", className }, { "__RELPATH", path } };
            foreach (KeyValuePair<string, object> kv in properties)
            {
                values[kv.Key] = kv.Value;
            }
            return values;
        }

        private static bool Is<T>(MemberInfo member) where T : Attribute
        {
            return Attribute.IsDefined(member, typeof(T), true);
        }

        private static string MemberName(MemberInfo member)
        {
            ManagementMemberAttribute attribute = (ManagementMemberAttribute)Attribute.GetCustomAttribute(member, typeof(ManagementMemberAttribute), true);
            return attribute != null && attribute.Name != null ? attribute.Name : member.Name;
        }

        /// <summary>A value as it crosses to the client: enums as their numbers, other unknown types as text.</summary>
        private static object Plain(object value)
        {
            Array array = value as Array;
            if (array != null)
            {
                Type element = array.GetType().GetElementType();
                element = element.IsEnum ? Enum.GetUnderlyingType(element) : element.IsPrimitive || element == typeof(string) ? element : typeof(object);
                Array plain = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    plain.SetValue(Plain(array.GetValue(i)), i);
                }
                return plain;
            }
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            // DateTime values cross as DateTime. WMI hands CIM datetime properties to
            // System.Management clients as DMTF-format strings, which need
            // ManagementDateTimeConverter.
            return value == null || value is string || value is DateTime || value.GetType().IsPrimitive ? value : value.ToString();
        }

        /// <summary>Converts a value from the client (often text from the command line) to a member's type.</summary>
        private static object ConvertTo(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value);
            }
            if (type.IsArray)
            {
                Array source = value as Array ?? ((string)value).Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    array.SetValue(ConvertTo(source.GetValue(i), type.GetElementType()), i);
                }
                return array;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
