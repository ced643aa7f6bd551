using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Tests
{
    /// <summary>Waiting for the app's work on the headless main thread, and a page's views (test helper).</summary>
    static class Screen
    {
        /// <summary>The value once it is there (true, or not null), looked at every 20 ms for up to ten seconds.</summary>
        public static async Task<T> Until<T>(Func<T> value)
        {
            for (int i = 0; i < 500; i++)
            {
                var v = value();
                if (v is bool b ? b : v != null)
                    return v;
                await Task.Delay(20);
            }
            throw new TimeoutException();
        }

        public static IEnumerable<Element> All(Element root) =>
            new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(All));
    }
}
