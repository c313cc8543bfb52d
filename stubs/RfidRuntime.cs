// A plain stand-in for the RFID runtime, the host program: what the handler and the example host use.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid
{
    public abstract class RfidEventHandlerBase
    {
        public abstract void Init(Dictionary<string, object> parameters, RfidProcessContext container);
    }

    public class RfidEventHandlerMethodAttribute : Attribute
    {
    }

    public record RfidEventHandlerParameterMetadata(Type Type, string Description, object DefaultValue, bool IsMandatory);

    public record RfidEventHandlerMetadata(string Description, Dictionary<string, RfidEventHandlerParameterMetadata> Parameters);

    public class RfidProcessContext(string processName)
    {
        private static readonly ConcurrentDictionary<string, ILogger> loggers = new();

        public string ProcessName { get; } = processName;

        public static ILogger GetLogger(string name)
        {
            return loggers.GetOrAdd(name, n => new ConsoleLogger(n));
        }
    }

    public record TagReadEvent(byte[] TagId, string DeviceName, DateTime Time)
    {
        public override string ToString()
        {
            return string.Format("TagReadEvent: TagId={0}, DeviceName={1}, Time={2:o}", Convert.ToHexString(TagId), DeviceName, Time);
        }
    }

    public record TagListEvent(List<TagReadEvent> Tags);

    public class IOPortValueChangedEvent
    {
    }
}

namespace Microsoft.SensorServices.Rfid.Utilities
{
    public enum Level
    {
        Off,
        Error,
        Info
    }

    public interface ILogger
    {
        Level CurrentLevel { get; set; }
        void Info(string format, params object[] args);
        void Error(string format, params object[] args);
        void Log(string message, Level level);
    }

    internal class ConsoleLogger(string name) : ILogger
    {
        public Level CurrentLevel { get; set; }

        public void Info(string format, params object[] args)
        {
            Log(string.Format(format, args), Level.Info);
        }

        public void Error(string format, params object[] args)
        {
            Log(string.Format(format, args), Level.Error);
        }

        public void Log(string message, Level level)
        {
            if (level <= CurrentLevel)
                Console.WriteLine("[{0}] {1}: {2}", level, name, message);
        }
    }
}
