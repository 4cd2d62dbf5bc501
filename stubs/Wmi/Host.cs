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
            foreach (Type type in types)
            {
                ManagementEntityAttribute entity = (ManagementEntityAttribute)Attribute.GetCustomAttribute(type, typeof(ManagementEntityAttribute), false);
                if (entity != null)
                {
                    lock (classes)
                    {
                        classes[entity.Name ?? type.Name] = type;
                    }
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
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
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

        private static Exception Error(ManagementStatus status, string message)
        {
            return new ManagementException(status, message);
        }

        private Dictionary<string, object>[] Handle(string op, string path, string method,
            Dictionary<string, object> named, object[] positional)
        {
            if (op == "select")
            {
                Match query = Regex.Match(path, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
                if (!query.Success)
                {
                    throw Error(ManagementStatus.InvalidQuery, "Unsupported query: " + path);
                }
                string[] selected = query.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
                Dictionary<string, object>[] all = Enumerate(query.Groups[2].Value);
                if (selected[0] != "*")
                {
                    foreach (Dictionary<string, object> values in all)
                    {
                        foreach (string name in values.Keys.ToArray())
                        {
                            if (!name.StartsWith("__") && !selected.Contains(name, StringComparer.OrdinalIgnoreCase))
                            {
                                values.Remove(name);
                            }
                        }
                    }
                }
                return all;
            }

            string className;
            Dictionary<string, string> keys = ParsePath(path, out className);
            Type type = FindClass(className);
            if (op == "enum")
            {
                return Enumerate(className);
            }
            if (op == "get" || op == "put")
            {
                if (keys == null)
                {
                    throw Error(ManagementStatus.InvalidObjectPath, "No instance in the path: " + path);
                }
                if (type.Namespace == "Wmi.Win32")
                {
                    if (op == "put")
                    {
                        throw Error(ManagementStatus.NotSupported, className + " cannot be written");
                    }
                    return new[] { Win32Instance(type, keys) };
                }
                object instance = Bind(type, keys);
                if (op == "put")
                {
                    foreach (KeyValuePair<string, object> kv in named ?? new Dictionary<string, object>())
                    {
                        PropertyInfo property = Properties(type).FirstOrDefault(p =>
                            IsMember<ManagementConfigurationAttribute>(p) && string.Equals(MemberName(p), kv.Key, StringComparison.OrdinalIgnoreCase));
                        if (property == null)
                        {
                            throw Error(ManagementStatus.InvalidParameter, kv.Key + " is not a configuration property of " + className);
                        }
                        property.SetValue(instance, ConvertTo(kv.Value, property.PropertyType), null);
                    }
                }
                return new[] { Describe(type, instance) };
            }

            MethodInfo task = type.GetMethods(Members).FirstOrDefault(m =>
                IsMember<ManagementTaskAttribute>(m) && string.Equals(MemberName(m), method, StringComparison.OrdinalIgnoreCase));
            if (task == null)
            {
                throw Error(ManagementStatus.InvalidMethod, className + " has no method " + method);
            }
            ParameterInfo[] parameters = task.GetParameters();
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (op == "params")
            {
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                {
                    result[p.Name] = null;
                }
                return new[] { result };
            }

            object target = null;
            if (!task.IsStatic)
            {
                if (keys == null)
                {
                    throw Error(ManagementStatus.InvalidMethod, method + " is not a static method of " + className);
                }
                target = Bind(type, keys);
            }
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value = null;
                if (positional != null)
                {
                    value = i < positional.Length ? positional[i] : null;
                }
                else if (named != null)
                {
                    named.TryGetValue(parameters[i].Name, out value);
                }
                Type parameterType = parameters[i].ParameterType;
                args[i] = ConvertTo(value, parameterType.IsByRef ? parameterType.GetElementType() : parameterType);
            }
            object returnValue = task.Invoke(target, args);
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
            return new[] { result };
        }

        /// <summary>
        /// Splits "[\\server\][namespace:]Class[=@ | .Key=value[,Key="value"]]" into the class name and its keys
        /// (empty for "=@", null for a class path).
        /// </summary>
        internal static Dictionary<string, string> ParsePath(string path, out string className)
        {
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

        private Type FindClass(string className)
        {
            Type type;
            lock (classes)
            {
                if (classes.TryGetValue(className, out type))
                {
                    return type;
                }
            }
            type = typeof(Host).Assembly.GetType("Wmi.Win32." + className, false, true);
            if (type == null)
            {
                throw Error(ManagementStatus.InvalidClass, "Invalid class: " + className);
            }
            return type;
        }

        private Dictionary<string, object>[] Enumerate(string className)
        {
            Type type = FindClass(className);
            if (type.Namespace == "Wmi.Win32")
            {
                return Win32Instances(type).ToArray();
            }
            MethodInfo enumerator = type.GetMethods(Members).FirstOrDefault(m => m.IsStatic && IsMember<ManagementEnumeratorAttribute>(m));
            IEnumerable instances = enumerator != null
                ? (IEnumerable)enumerator.Invoke(null, null)
                : IsSingleton(type) ? new[] { Bind(type, new Dictionary<string, string>()) } : new object[0];
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            foreach (object instance in instances ?? new object[0])
            {
                result.Add(Describe(type, instance));
            }
            return result.ToArray();
        }

        private static bool IsSingleton(Type type)
        {
            ManagementEntityAttribute entity = (ManagementEntityAttribute)Attribute.GetCustomAttribute(type, typeof(ManagementEntityAttribute), false);
            return entity != null && entity.Singleton;
        }

        private static string EntityName(Type type)
        {
            ManagementEntityAttribute entity = (ManagementEntityAttribute)Attribute.GetCustomAttribute(type, typeof(ManagementEntityAttribute), false);
            return entity != null && entity.Name != null ? entity.Name : type.Name;
        }

        /// <summary>Calls the class's [ManagementBind] method with the path's key values, matched by parameter name.</summary>
        private static object Bind(Type type, Dictionary<string, string> keys)
        {
            MethodInfo bind = type.GetMethods(Members).FirstOrDefault(m => m.IsStatic && IsMember<ManagementBindAttribute>(m));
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
            return type.GetProperties(Members).Where(p => IsMember<ManagementKeyAttribute>(p) ||
                IsMember<ManagementProbeAttribute>(p) || IsMember<ManagementConfigurationAttribute>(p));
        }

        /// <summary>The instance's key, probe and configuration properties, with its relative path.</summary>
        private static Dictionary<string, object> Describe(Type type, object instance)
        {
            string className = EntityName(type);
            Dictionary<string, object> values = new Dictionary<string, object>();
            List<string> keys = new List<string>();
            values["__CLASS"] = className;
            values["__RELPATH"] = null;
            foreach (PropertyInfo property in Properties(type))
            {
                object value = Plain(property.GetValue(instance, null));
                values[MemberName(property)] = value;
                if (IsMember<ManagementKeyAttribute>(property))
                {
                    keys.Add(MemberName(property) + "=" + (value is string ? "\"" + ((string)value).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"" : Convert.ToString(value, CultureInfo.InvariantCulture)));
                }
            }
            values["__RELPATH"] = className + (keys.Count == 0 ? "=@" : "." + string.Join(",", keys));
            return values;
        }

        private static IEnumerable<Dictionary<string, object>> Win32Instances(Type type)
        {
            FieldInfo keyField = type.GetField("Keys", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            string[] keys = keyField != null ? (string[])keyField.GetValue(null) : new string[0];
            foreach (Dictionary<string, object> instance in (IEnumerable<Dictionary<string, object>>)type.GetMethod("Instances").Invoke(null, null))
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values["__CLASS"] = type.Name;
                values["__RELPATH"] = type.Name + (keys.Length == 0 ? "=@"
                    : "." + string.Join(",", keys.Select(k => k + "=\"" + Convert.ToString(instance[k], CultureInfo.InvariantCulture).Replace(@"\", @"\\") + "\"")));
                foreach (KeyValuePair<string, object> kv in instance)
                {
                    values[kv.Key] = kv.Value;
                }
                yield return values;
            }
        }

        private static Dictionary<string, object> Win32Instance(Type type, Dictionary<string, string> keys)
        {
            Dictionary<string, object>[] all = Win32Instances(type).ToArray();
            Dictionary<string, object> found = all.FirstOrDefault(i => keys.Count > 0 && keys.All(k =>
                i.ContainsKey(k.Key) && string.Equals(Convert.ToString(i[k.Key], CultureInfo.InvariantCulture), k.Value, StringComparison.OrdinalIgnoreCase)));
            if (found == null && keys.Count == 0 && all.Length == 1)
            {
                found = all[0];
            }
            if (found == null)
            {
                throw Error(ManagementStatus.NotFound, "Not found: " + type.Name);
            }
            return found;
        }

        private static bool IsMember<T>(MemberInfo member) where T : Attribute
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
            if (value == null || value is string || value is DateTime || value is TimeSpan)
            {
                return value;
            }
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            Array array = value as Array;
            if (array != null)
            {
                Type element = array.GetType().GetElementType();
                Array plain = Array.CreateInstance(element.IsEnum ? Enum.GetUnderlyingType(element) : element.IsPrimitive || element == typeof(string) || element == typeof(DateTime) ? element : typeof(object), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    plain.SetValue(Plain(array.GetValue(i)), i);
                }
                return plain;
            }
            return value.GetType().IsPrimitive ? value : value.ToString();
        }

        /// <summary>Converts a value from the client (often text from the command line) to a member's type.</summary>
        internal static object ConvertTo(object value, Type type)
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
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }
    }
}
