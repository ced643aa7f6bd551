// Stands in for Mono.Android's Android.Net.Wifi: the WiFi manager's multicast lock.
namespace Android.Net.Wifi
{
    /// <summary>
    /// Acquiring and releasing only change a counter here; unlike Android's lock, holding it asks
    /// the WiFi service for nothing.
    /// </summary>
    public class WifiManager : Java.Lang.Object
    {
        internal static WifiManager Device { get; } = new WifiManager();

        WifiManager()
        {
        }

        public MulticastLock CreateMulticastLock(string tag) => new MulticastLock(tag);

        /// <summary>While held, WiFi passes multicast packets to the app.</summary>
        public class MulticastLock : Java.Lang.Object
        {
            bool _referenceCounted = true;
            int _count;

            internal MulticastLock(string tag)
            {
                Tag = tag;
            }

            public string Tag { get; }

            public bool IsHeld => _count > 0;

            public void SetReferenceCounted(bool refCounted) => _referenceCounted = refCounted;

            public void Acquire()
            {
                if (_referenceCounted || _count == 0)
                    _count++;
            }

            public void Release()
            {
                if (_count == 0)
                    throw new System.InvalidOperationException("MulticastLock under-locked " + Tag);
                _count = _referenceCounted ? _count - 1 : 0;
            }
        }
    }
}
