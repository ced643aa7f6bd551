// Stands in for Mono.Android's Java.Lang bindings: the Java base object and SecurityException.
using System;

namespace Java.Lang
{
    /// <summary>Base of the classes Android calls back (connections, binders, listeners).</summary>
    public class Object : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    /// <summary>Thrown by Android when the app lacks a permission.</summary>
    public class SecurityException : System.Exception
    {
        public SecurityException()
        {
        }

        public SecurityException(string message) : base(message)
        {
        }
    }
}
