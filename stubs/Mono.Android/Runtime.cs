// Stands in for Mono.Android's Android.Runtime: the resource id updater of the Resource designer and [GeneratedEnum].
using System;

namespace Android.Runtime
{
    /// <summary>
    /// Android rewrites the ids of the Resource designer classes at start; here the ids keep the
    /// values they are written with.
    /// </summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }

    /// <summary>Marks an int parameter that Android's binding generator turned into an enum.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
