// Stand-in for FiveM's server C# API (CitizenFX.Core), which no registry serves: only the members
// that rf-license calls, reaching the small server runtime in Server.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public abstract class BaseScript
    {
        internal readonly Dictionary<Func<Task>, Task> Ticks = new Dictionary<Func<Task>, Task>();

        protected EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();

        protected ExportDictionary Exports { get; } = new ExportDictionary();

        internal EventHandlerDictionary Handlers => EventHandlers;

        internal ExportDictionary ExportList => Exports;

        protected event Func<Task> Tick
        {
            add { Ticks[value] = Task.CompletedTask; }
            remove { Ticks.Remove(value); }
        }

        /// <summary>
        /// Resumes on the server's main thread after the given milliseconds.
        /// </summary>
        public static Task Delay(int msecs) => Task.Delay(msecs);

        /// <summary>
        /// Sends a local server event to every script, C# and Lua, at once.
        /// </summary>
        public static void TriggerEvent(string eventName, params object[] args) => Server.Main.TriggerEvent(eventName, args);

        /// <summary>
        /// Calls a delegate with arguments converted to its parameter types.
        /// </summary>
        internal static object Call(Delegate callback, object[] args)
        {
            var parameters = callback.GetType().GetMethod("Invoke").GetParameters();
            var values = new object[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
            {
                Type type = parameters[index].ParameterType;
                object value = index < args.Length ? args[index] : null;
                values[index] = value == null ? (type.IsValueType ? Activator.CreateInstance(type) : null)
                    : type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            return callback.DynamicInvoke(values);
        }
    }

    public sealed class EventHandlerDictionary
    {
        internal readonly Dictionary<string, EventHandlerEntry> Entries = new Dictionary<string, EventHandlerEntry>();

        public EventHandlerEntry this[string eventName]
        {
            get
            {
                if (!Entries.TryGetValue(eventName, out EventHandlerEntry entry))
                {
                    Entries[eventName] = entry = new EventHandlerEntry();
                }
                return entry;
            }
            set { Entries[eventName] = value; }
        }
    }

    public sealed class EventHandlerEntry
    {
        internal readonly List<Delegate> Callbacks = new List<Delegate>();

        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate callback)
        {
            entry.Callbacks.Add(callback);
            return entry;
        }
    }

    public sealed class ExportDictionary
    {
        internal readonly Dictionary<string, Delegate> Methods = new Dictionary<string, Delegate>();

        public void Add(string name, Delegate method) => Methods[name] = method;
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Server.Main.Print(message);
    }
}
