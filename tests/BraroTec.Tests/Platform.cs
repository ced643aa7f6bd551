using System;
using System.Collections.Generic;
using System.Reflection;

namespace BraroTec.Tests
{
    /// <summary>The platform's services (IHelperOS, IAllDatatabases): named properties answer the given values, named methods call the given delegates, the rest defaults (test helper).</summary>
    public class Platform : DispatchProxy
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public static T Create<T>(params (string, object)[] values)
        {
            var proxy = DispatchProxy.Create<T, Platform>();
            foreach (var (name, value) in values)
                ((Platform)(object)proxy).Values[name] = value;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name.StartsWith("set_"))
            {
                Values[method.Name.Substring(4)] = args[0]; // a set property answers its value from then on
                return null;
            }
            var name = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            if (Values.TryGetValue(name, out var v))
                return v is Delegate call && !method.Name.StartsWith("get_") ? call.DynamicInvoke(args) : v; // a method given as a delegate is called
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
