/*
 * Keeps one process-wide table that maps a target type to the ITypeConverter that produces it.
 * InitializeConverters must run before ConvertToObject. It scans every loaded assembly, creates
 * each implementing type with its parameterless constructor, and files it under the type it
 * reports.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Prirerix.Systems.Convert
{
    public class TypeConverter
    {
        static TypeConverter instance;

        Dictionary<Type, ITypeConverter> converters = new Dictionary<Type, ITypeConverter>();

        static TypeConverter()
        {
            instance = new TypeConverter();
        }

        public static void InitializeConverters()
        {
            Type regType = typeof(ITypeConverter);
            var types = AppDomain.CurrentDomain.GetAssemblies()
			            .SelectMany(t => t.GetTypes())
			            .Where(cls => regType.IsAssignableFrom(cls));
            foreach (Type t in types)
            {
                if (t == typeof(ITypeConverter)) continue;

                ITypeConverter converter = (ITypeConverter)Activator.CreateInstance(t);
                RegisterConverter(converter.Type(), converter);
            }
        }

        static void RegisterConverter(Type type, ITypeConverter converter)
        {
            // Dictionary.Add throws ArgumentException when two converters report the same type,
            // which stops the scan.
            instance.converters.Add(type, converter);
        }
         
        public static object ConvertToObject<T>(object obj)
        {
            // The lookup is by T alone; the runtime type of obj plays no part in choosing the
            // converter.
            if (instance.converters.ContainsKey(typeof(T)))
                return instance.converters[typeof(T)].ConvertToObject(obj);
            else
                throw new Exception("Cannot convert from " + obj.GetType() + " to " + typeof(T));
        }

        public static string ConvertToString(object obj)
        {
            return "test";
        }
    }
}
