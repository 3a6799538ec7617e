/*
 * Works with components known only by type name at runtime. The name is resolved to a type in the
 * SelleMex assembly and then to an Artemis component type. The generic HasComponent and
 * RemoveComponent methods of Entity are closed over that type by reflection and invoked.
 */
using Artemis;
using Artemis.Manager;
using PrilaRia.Common;
using System;
using System.Reflection;

namespace SelleMex.Game.Helpers
{
    public static class EntityReflectionHelper
    {
        /// <summary>
        /// The name must be a type name in the SelleMex assembly. An unknown name gives null
        /// from Type.GetType.
        /// </summary>
        public static Type GetComponentClassType(string componentName)
        {
            return Type.GetType(componentName + ",SelleMex");
        }

        public static ComponentType GetComponentArtemisType(string componentName)
        {
            return ComponentTypeManager.GetTypeFor(GetComponentClassType(componentName));
        }

        public static bool HasComponent(Entity entity, Type type)
        {
            // The method lookup and the generic construction are repeated on every call. The
            // method is invoked with no arguments, and its boxed bool result is unboxed.
            MethodInfo generic = typeof(Entity).GetMethodExt("HasComponent").MakeGenericMethod(type);
            return (bool)generic.Invoke(entity, new object[0]);
        }

        public static void RemoveComponent(Entity entity, Type type)
        {
            MethodInfo generic = typeof(Entity).GetMethodExt("RemoveComponent").MakeGenericMethod(type);
            generic.Invoke(entity, new object[0]);

        }
    }
}
