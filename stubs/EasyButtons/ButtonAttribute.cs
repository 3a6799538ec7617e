// Stand-in for EasyButtons (Unity editor add-on): marks a method to be shown as an inspector button.
using System;

namespace EasyButtons
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ButtonAttribute : Attribute
    {
    }
}
