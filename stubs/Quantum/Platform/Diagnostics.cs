// Stand-in for the simulation engine's diagnostics helpers: asserts, logging, layout checks, checksum-error dumps and frame printing.
namespace Photon.Deterministic
{
    using System;

    public static class Assert
    {
        public static void Check(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Assertion failed");
            }
        }

        // Kept apart from the params overload so a plain message is never run through
        // string.Format, where a stray brace would throw.
        public static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Assertion failed: " + message);
            }
        }

        public static void Check(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Assertion failed: " + string.Format(format, args));
            }
        }
    }

    public class DeterministicTickChecksumError
    {
        public int Tick;
    }
}

namespace Quantum
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Photon.Deterministic;

    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        None,
    }

    public class LogSettings
    {
        public LogLevel Level;

        public LogSettings(LogLevel level)
        {
            Level = level;
        }
    }

    public static class Log
    {
        public static LogLevel Level { get; private set; } = LogLevel.Warn;

        public static void InitializeForConsole(LogSettings settings)
        {
            Level = settings.Level;
        }
    }

    /// <summary>
    /// Holds the platform used to measure struct sizes when the generated layouts are checked.
    /// </summary>
    public static class MemoryLayoutVerifier
    {
        public static IPlatform Platform;

        public interface IPlatform
        {
            int SizeOf(Type type);
        }

        public class DefaultPlatform : IPlatform
        {
            public int SizeOf(Type type)
            {
                // Unsafe.SizeOf gives the managed size and, unlike Marshal.SizeOf, accepts generic
                // structs such as AssetRef<T>.
                var method = typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(type);
                return (int)method.Invoke(null, null);
            }
        }
    }

    [Flags]
    public enum SimulationConfigChecksumErrorDumpOptions
    {
        None = 0,
        ReadableDynamicDB = 1 << 0,
        RawFPValues = 1 << 1,
        ComponentChecksums = 1 << 2,
        SceneMesh3D = 1 << 3,
    }

    /// <summary>
    /// The extra data sent along with a frame dump: the sender's simulation config and the
    /// checksums of its assets. Serialize writes what Deserialize reads.
    /// </summary>
    public class ChecksumErrorFrameDumpContext
    {
        public SimulationConfig SimulationConfig;
        public QTuple<string, ulong>[] AssetDBChecksums;

        public void Serialize(BinaryWriter writer)
        {
            WriteBytes(writer, SimulationConfig == null ? null : new QuantumJsonSerializer().ConfigToByteArray(SimulationConfig, true));

            writer.Write(AssetDBChecksums != null);
            if (AssetDBChecksums != null)
            {
                writer.Write(AssetDBChecksums.Length);
                foreach (var entry in AssetDBChecksums)
                {
                    writer.Write(entry.Item0 ?? string.Empty);
                    writer.Write(entry.Item1);
                }
            }
        }

        /// <summary>
        /// The game is not needed to read the data back, since the config is stored as JSON.
        /// </summary>
        public static ChecksumErrorFrameDumpContext Deserialize(QuantumGame game, BinaryReader reader)
        {
            var context = new ChecksumErrorFrameDumpContext();

            var configBytes = ReadBytes(reader);
            if (configBytes != null)
            {
                context.SimulationConfig = new QuantumJsonSerializer().ConfigFromByteArray<SimulationConfig>(configBytes, true);
            }

            if (reader.ReadBoolean())
            {
                var checksums = new QTuple<string, ulong>[reader.ReadInt32()];
                for (int i = 0; i < checksums.Length; i++)
                {
                    var name = reader.ReadString();
                    checksums[i] = QTuple.Create(name, reader.ReadUInt64());
                }
                context.AssetDBChecksums = checksums;
            }

            return context;
        }

        // A length of -1 stands for null.
        private static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes?.Length ?? -1);
            if (bytes != null)
            {
                writer.Write(bytes);
            }
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            if (length < 0)
            {
                return null;
            }
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }
    }

    /// <summary>
    /// Builds a readable, indented text dump of a frame one line at a time.
    /// </summary>
    public class FramePrinter
    {
        [AttributeUsage(AttributeTargets.Field)]
        public class FixedArrayAttribute : Attribute
        {
            public Type ElementType { get; }
            public int Length { get; }

            public FixedArrayAttribute(Type elementType, int length)
            {
                ElementType = elementType;
                Length = length;
            }
        }

        private readonly StringBuilder text = new StringBuilder();
        private int depth;

        public void AddLine(string line)
        {
            text.Append(' ', depth * 2).AppendLine(line);
        }

        public void ScopeBegin()
        {
            depth++;
        }

        public void ScopeEnd()
        {
            if (depth > 0)
            {
                depth--;
            }
        }

        public override string ToString()
        {
            return text.ToString();
        }
    }

    public static unsafe class UnmanagedUtils
    {
        /// <summary>
        /// Adds one line per bytesPerLine bytes, each starting with the offset of its first byte.
        /// </summary>
        public static void PrintBytesHex(byte* ptr, int length, int bytesPerLine, FramePrinter printer)
        {
            Assert.Check(bytesPerLine > 0, "bytesPerLine > 0");
            var line = new StringBuilder();
            for (int start = 0; start < length; start += bytesPerLine)
            {
                line.Clear();
                line.Append(start.ToString("X8")).Append(':');
                var end = Math.Min(start + bytesPerLine, length);
                for (int i = start; i < end; i++)
                {
                    line.Append(' ').Append(ptr[i].ToString("X2"));
                }
                printer.AddLine(line.ToString());
            }
        }
    }
}

namespace Quantum.Profiling
{
    /// <summary>
    /// A task profiler report of one tick: its frame, whether it is verified, and the time each system took.
    /// </summary>
    public class ProfilerContextData
    {
        public int Frame;
        public bool IsVerified;
        public ProfilerSample[] Systems;
    }

    /// <summary>One system's update in a tick, in milliseconds.</summary>
    public struct ProfilerSample
    {
        public string Name;
        public double Milliseconds;
    }
}
