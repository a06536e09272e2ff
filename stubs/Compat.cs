// Stand-in: the four members that the library calls and Mono's net48 assemblies lack, compiled into
// net48 only. Where the real framework has a member, the real one is bound.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Mode.Metrics;

internal static class MonoCompat
{
    extension(Control control)
    {
        /// <summary>The DPI of the control's graphics.</summary>
        public int DeviceDpi
        {
            get
            {
                using var g = control.CreateGraphics();
                return (int)Math.Round(g.DpiX);
            }
        }
    }

    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    extension(Volatile)
    {
        /// <summary>A plain read followed by a full fence, which orders it before every later access.</summary>
        public static double Read(in double location)
        {
            var value = location;
            Thread.MemoryBarrier();
            return value;
        }
    }

    public static MethodInfo? GetMethod(this Type type, string name, BindingFlags flags, Type[] types) =>
        type.GetMethod(name, flags, null, types, null);
}
