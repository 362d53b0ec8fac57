// Stands in for Windows' WMI (System.Management) under Mono: the searcher, collection, enumerator
// and object types that CleanLite calls, with the same signatures as the .NET Framework assembly.
// The WQL itself is answered from this machine by WmiProvider.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(WmiProvider.Run(_query));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> _items;
            private int _pos = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current
            {
                get { return _items[_pos]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_pos < _items.Count;
            }

            public void Reset()
            {
                _pos = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject()
        {
        }

        // As on Windows, a property the query did not select is "Not found".
        public object this[string propertyName]
        {
            // Get-only here; the System.Management indexer also has a setter that changes the
            // property value on the local object.
            get
            {
                object value;
                if (!Properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found");
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject()
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public sealed class ManagementDateTimeConverter
    {
        private ManagementDateTimeConverter()
        {
        }

        // DMTF datetime "yyyyMMddHHmmss.ffffff+UUU" (UUU = minutes from UTC) to local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (dmtfDate.Length >= 21 && dmtfDate[14] == '.')
                t = t.AddTicks(long.Parse(dmtfDate.Substring(15, 6), CultureInfo.InvariantCulture) * 10);
            // A string shorter than 25 characters comes back here without its offset applied and
            // with Kind Unspecified, where the .NET converter rejects any length other than 25
            // with ArgumentOutOfRangeException.
            if (dmtfDate.Length < 25) return t;
            int offset = int.Parse(dmtfDate.Substring(21, 4), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
