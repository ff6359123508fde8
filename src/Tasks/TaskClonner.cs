/*
 * Copies a task by building a new instance of its runtime type and setting each property that
 * ObjectSummary.Summarize reports for the PropertyData attribute. DeepCloneTask reads each value
 * from the original and tries setBasicProperty, then a null assignment, then setComplexProperty. A
 * property that none of these set, or whose setting throws, stops the clone with an exception
 * naming the property, type and value.
 */
using System;
using System.Reflection;
using Aspex.Internal.SDK;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    public static class TaskClonner
    {
        public static Task DeepCloneTask(Task original)
        {
            var type = original.GetType();
            // Activator.CreateInstance needs a public parameterless constructor on the task type,
            // and the clone starts with that constructor's defaults before properties are copied.
            var clone = Activator.CreateInstance(type);

            foreach (var property in ObjectSummary.Summarize(original, new[] { typeof(PropertyData) }).Properties)
            {
                // The first element of each summary entry is used as the property name.
                var info = type.GetProperty(property[0]);
                var propertyValue = info.GetValue(original, null);

                try
                {
                    // Primitives, strings and enums are set directly; other types go through Parse
                    // on their string form, or are set to null when unset.
                    if (setBasicProperty(clone, info, propertyValue))
                    {
                        continue;
                    }

                    if (propertyValue == null)
                    {
                        info.SetValue(clone, null, null);
                        continue;
                    }

                    var stringValue = propertyValue.ToString();
                    if (setComplexProperty(clone, info, stringValue))
                    {
                        continue;
                    }

                }
                catch (Exception e)
                {
                    throw new Exception("Couldn't set property " + info.Name + " of type " + type.FullName  + " to value " + propertyValue , e);
                }

                // Reached only when setComplexProperty returned false.
                throw new Exception("Couldn't set property " + info.Name + " of type " + type.FullName + " to value " + propertyValue );
            }

            return (Task)clone;
        }

        private static bool setBasicProperty(object pObjectWhoseValueWereSetting, PropertyInfo pPropertyWereSetting, object pPropertyValue)
        {
            if (pPropertyWereSetting.PropertyType.IsPrimitive)
            {
                pPropertyWereSetting.SetValue(pObjectWhoseValueWereSetting, pPropertyValue, null);
                return true;
            }

            if (pPropertyWereSetting.PropertyType == typeof(System.String))
            {
                pPropertyWereSetting.SetValue(pObjectWhoseValueWereSetting, pPropertyValue, null);
                return true;
            }

            if (pPropertyWereSetting.PropertyType.IsEnum)
            {
                pPropertyWereSetting.SetValue(pObjectWhoseValueWereSetting, pPropertyValue, null);
                return true;
            }

            return false;
        }

        private static bool setComplexProperty(object pObjectWhoseValueWereSetting, PropertyInfo pPropertyWereSetting, string pPropertyValue)
        {
            try
            {
                var methods = pPropertyWereSetting.PropertyType.GetMethods();
                MethodInfo parseMethod = null;

                foreach (var method in methods)
                {
                    var parametersInfo = method.GetParameters();

                    // GetMethods returns only public methods, so only a public static Parse taking
                    // a single string is accepted.
                    if (method.Name == "Parse" && method.GetParameters().Length == 1 && method.IsStatic && parametersInfo[0].ParameterType == typeof(string))
                    {
                        parseMethod = method;
                    }
                }

                // The value round-trips through ToString and Parse, so it is copied only as
                // exactly as its ToString output allows.
                if (parseMethod != null)
                {
                    //This is a struct like Size of XFileSize that has a parse method
                    object value = parseMethod.Invoke(null, new[] { pPropertyValue });
                    pPropertyWereSetting.SetValue(pObjectWhoseValueWereSetting, value, null);
                }
                else
                {
                    // Without a Parse method the string itself is assigned. SetValue throws for a
                    // property type that cannot hold a string, and the catch turns that into
                    // false.
                    pPropertyWereSetting.SetValue(pObjectWhoseValueWereSetting, pPropertyValue, null);
                }
            }
            catch
            {
                // Swallows exceptions from Parse, which reflection wraps in
                // TargetInvocationException, and from SetValue.
                return false;
            }

            return true;
        }
    }
}
