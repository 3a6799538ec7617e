/*
 * Marks fields with an optional path, stored as given, or null when omitted.
 */
namespace PrilaRia.Common
{
    using System;

    [AttributeUsage(AttributeTargets.Field)]
    public class IniAttribute : Attribute
    {
        public readonly String Path;

        public IniAttribute(String path = null)
        {
            this.Path = path;
        }
    }
}
