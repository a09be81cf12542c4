// Stand-in for the phone's android.os and java.util/java.io classes the bridges call.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace android.os
{
    public class SystemClock
    {
        public static long elapsedRealtime()
        {
            string up = File.ReadAllText("/proc/uptime").Split(' ')[0];
            return (long)(double.Parse(up, CultureInfo.InvariantCulture) * 1000);
        }
    }

    public class Environment
    {
        /// <summary>
        /// Gives Unity's persistentDataPath in this stub, while Android gives the system data
        /// directory.
        /// </summary>
        public static java.io.File getDataDirectory() => new java.io.File(UnityEngine.Application.persistentDataPath);
    }

    public class Build
    {
        public class VERSION
        {
            /// <summary>
            /// Fixed at 28 in this stub, while Android reports the device's own API level.
            /// </summary>
            public static int SDK_INT = 28;
        }
    }

    public class StatFs
    {
        // struct statvfs on x86_64: f_bsize, f_frsize, f_blocks, f_bfree, f_bavail, ... (112 bytes).
        [DllImport("libc", SetLastError = true)]
        private static extern int statvfs(string path, ulong[] buf);

        private readonly ulong[] _stat = new ulong[14];

        public StatFs(string path)
        {
            if (statvfs(path, _stat) != 0)
            {
                throw new IOException("statvfs failed for " + path + ": errno " + Marshal.GetLastWin32Error());
            }
        }

        public int getAvailableBlocks() => (int)_stat[4];
        public int getBlockSize() => (int)_stat[1];
        public long getAvailableBlocksLong() => (long)_stat[4];
        public long getBlockSizeLong() => (long)_stat[1];
    }
}

namespace java.io
{
    public class File
    {
        private readonly string _path;

        public File(string path) => _path = path;

        public string getAbsolutePath() => Path.GetFullPath(_path);
    }
}

namespace java.util
{
    public class ArrayList
    {
        private readonly List<object> _items = new List<object>();

        public ArrayList() { }
        /// <summary>
        /// The capacity is ignored in this stub, while Java's ArrayList uses it as the starting
        /// size and throws on a negative one.
        /// </summary>
        public ArrayList(int capacity) { }

        public bool add(object item)
        {
            _items.Add(item);
            return true;
        }

        public int size() => _items.Count;
        public object get(int index) => _items[index];
    }

    public class HashMap
    {
        private readonly Dictionary<object, object> _map = new Dictionary<object, object>();

        public void put(object key, object value) => _map[key] = value;

        public object get(object key)
        {
            object value;
            return _map.TryGetValue(key, out value) ? value : null;
        }
    }
}
