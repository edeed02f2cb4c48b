/*
 * Writes any object to a file with BinaryFormatter and reads it back as T. Loading attaches a
 * binder tied to the assembly of T, so the stream may name only types that the binder accepts.
 * Both methods print errors to the console instead of throwing, and SaveBin reports them as false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorroVel.utils
{
    public static class BinSaveLoad
    {
        /// <summary>
        /// Resolves each type named in the stream and throws a SerializationException unless
        /// IsAllowed accepts it, so deserialization stops at the first rejected type.
        /// </summary>
        private sealed class RestrictedBinder : SerializationBinder
        {
            private readonly Assembly targetAssembly;

            public RestrictedBinder(Assembly targetAssembly)
            {
                this.targetAssembly = targetAssembly;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With false as the second argument, GetType returns null instead of throwing when
                // the name cannot be resolved, and null is then rejected like a disallowed type.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type is not allowed: " + typeName);
                return type;
            }

            private bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                // Generic types pass only if every argument passes and then their open definition
                // passes. For example, List<MyType> needs MyType to be allowed and List<> to sit
                // in System.Collections.Generic of the core library.
                if (type.IsGenericType)
                {
                    foreach (Type arg in type.GetGenericArguments())
                        if (!IsAllowed(arg))
                            return false;
                    type = type.GetGenericTypeDefinition();
                }
                // This check runs before the assembly test, so delegate types are rejected even
                // when they come from an allowed assembly.
                if (typeof(Delegate).IsAssignableFrom(type))
                    return false;
                if (type.Assembly == targetAssembly || type.Assembly == typeof(BinSaveLoad).Assembly)
                    return true;
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid)
                    || (type.Namespace == "System.Collections.Generic" && type.Assembly == typeof(object).Assembly);
            }
        }

        public static bool SaveBin<T>(this T obj, string path)
        {
            try
            {
                BinaryFormatter ds = new BinaryFormatter();
                // FileMode.Create truncates an existing file before it is written.
                Stream ts = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                ds.Serialize(ts, obj);
                ts.Close();
                ts = null;

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("BinSaveLoad.SaveBin() Error!\r\n" + e.Message);
                return false;
            }
        }

        public static T LoadBin<T>(string path)
        {
            object item = null;

            try
            {
                BinaryFormatter df = new BinaryFormatter();
                df.Binder = new RestrictedBinder(typeof(T).Assembly);
                Stream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                item = (T)(df.Deserialize(fs));
                fs.Close();
                fs = null;
                return (T)item;
            }
            catch (Exception e)
            {
                Console.WriteLine("BinSaveLoad.LoadBin() Error!\r\n" + e.Message);
                return (T)item;
            }
        }
    }
}
