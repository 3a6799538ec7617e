using System;
using System.Reflection;


namespace PrilaRia.Common
{
    public static class TypeExtension
    {
        /// <summary>
        /// Get the MethodInfo for a method supporting generics if the given parameter types match real types or are generic classes themselves.
        /// </summary>
        /// <example>
        /// typeof(GenericType&lt;OriginalType&gt;).GetMethodExt(&quot;Method&quot;, typeof(params args)) can find a function Method(List&lt;T&gt; inputList) where T is the generic placeholder.
        /// </example>
        public static System.Reflection.MethodInfo GetMethodExt(this System.Type thisType, System.String name, params System.Type[] parameterTypes)
        {
            return thisType.GetMethodExt(name, (BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), parameterTypes);
        }

        /// <summary>
        /// Get the MethodInfo for a method supporting generics if the given parameter types match real types or are generic classes themselves.
        /// </summary>
        /// <example>
        /// typeof(GenericType&lt;OriginalType&gt;).GetMethodExt(&quot;Method&quot;, typeof(params args)) can find a function Method(List&lt;T&gt; inputList) where T is the generic placeholder.
        /// </example>
        public static System.Reflection.MethodInfo GetMethodExt(
            this System.Type thisType, System.String name, System.Reflection.BindingFlags bindingFlags, params System.Type[] parameterTypes)
        {
            MethodInfo matchedMethod = null;

            GetMethodExt(ref matchedMethod, thisType, name, bindingFlags, parameterTypes);

            if (matchedMethod == null && thisType.IsInterface)
            {
                foreach (var it in thisType.GetInterfaces())
                {
                    GetMethodExt(ref matchedMethod, it, name, bindingFlags, parameterTypes);
                }
            }

            return matchedMethod;
        }

        /// <summary>
        /// Sets matchingMethod to the single match and throws AmbiguousMatchException on a second
        /// match, including matches found in another interface.
        /// </summary>
        private static void GetMethodExt(ref MethodInfo matchingMethod, System.Type type, System.String name, System.Reflection.BindingFlags bindingFlags, params System.Type[] parameterTypes)
        {
            foreach (MemberInfo it in type.GetMember(name, MemberTypes.Method, bindingFlags))
            {
                var method = (MethodInfo)it;
                ParameterInfo[] localParameters = method.GetParameters();

                if (localParameters.Length == parameterTypes.Length)
                {
                    int argIndex = 0; // check if all parameters match the search arguments

                    for (; argIndex < localParameters.Length; argIndex++)
                    {
                        if (!localParameters[argIndex].ParameterType.IsSimilarType(parameterTypes[argIndex]))
                        {
                            break;
                        }
                    }

                    // if all arguments match the search parameters, remember the method
                    if (argIndex == localParameters.Length)
                    {
                        if (matchingMethod == null)
                        {
                            matchingMethod = method;
                        }
                        else
                        {
                            throw new AmbiguousMatchException("More than one matching method found!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ByRef and array types are compared by their element types. A generic parameter and the
        /// marker type T count as the same, so T in a search stands for any generic placeholder.
        /// Generic types match when their arguments match one by one.
        /// </summary>
        private static bool IsSimilarType(this System.Type thisType, System.Type type)
        {
            if (thisType.IsByRef)
            {
                thisType = thisType.GetElementType();
            }

            if (type.IsByRef)
            {
                type = type.GetElementType();
            }

            if (thisType.IsArray && type.IsArray)
            {
                return IsSimilarType(thisType.GetElementType(), type.GetElementType());
            }

            if ((thisType == type) || ((thisType.IsGenericParameter || (thisType == typeof(T))) && (type.IsGenericParameter || (type == typeof(T)))))
            {
                return true;
            }

            else if (thisType.IsGenericType && type.IsGenericType)
            {
                System.Type[] thisGenArgs = thisType.GetGenericArguments();
                System.Type[] genArgs = type.GetGenericArguments();

                if (thisGenArgs.Length == genArgs.Length)
                {
                    for (int i = 0; i < thisGenArgs.Length; i++)
                    {
                        if (!thisGenArgs[i].IsSimilarType(genArgs[i]))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Marker type passed in searches to mean any generic parameter.
        /// </summary>
        public class T
        {
        }
    }
}
