// Stand-in for the FXServer resource host: resources found in a server folder's resources/,
// fxmanifest.lua metadata, convars, resource states, start and stop, events, exports, ticks and
// console commands, with all script code on one main thread as FXServer runs it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MoonSharp.Interpreter;

namespace CitizenFX.Core
{
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// The server whose main thread is running, for the static natives.
        /// </summary>
        [ThreadStatic] internal static Server Main;

        internal readonly Dictionary<string, string> Convars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Resource> Resources = new List<Resource>();
        internal readonly Dictionary<string, Tuple<Resource, Closure>> Commands = new Dictionary<string, Tuple<Resource, Closure>>(StringComparer.OrdinalIgnoreCase);
        internal Resource Current;
        private readonly Action<string> _output;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private readonly string _folder;

        public Server(string folder, Action<string> output)
        {
            _folder = Path.GetFullPath(folder);
            _output = output;
            Scan(Path.Combine(_folder, "resources"));
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        /// <summary>
        /// Runs a console command (set, ensure, start, stop, exec, or one a script registered).
        /// </summary>
        public void Execute(string line) => Run(() => { Command(line); return 0; });

        /// <summary>
        /// Calls a resource's export on the main thread, as another resource's script would.
        /// </summary>
        public object CallExport(string resource, string name, params object[] args) => Run(() => InvokeExport(resource, name, args));

        public void Dispose()
        {
            _queue.CompleteAdding();
            _thread.Join();
        }

        internal void Print(string message) => _output(message);

        internal void Post(Action action)
        {
            try { _queue.Add(action); }
            catch (InvalidOperationException) { } // the server has quit
        }

        internal Resource Find(string name) =>
            Resources.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        internal void RunAs(Resource resource, Action action)
        {
            Resource previous = Current;
            Current = resource;
            try { action(); }
            catch (Exception exception) { Print("SCRIPT ERROR in " + resource.Name + ": " + (exception.InnerException ?? exception).Message); }
            finally { Current = previous; }
        }

        internal void TriggerEvent(string eventName, object[] args)
        {
            foreach (Resource resource in Resources.Where(r => r.State != "stopped").ToList())
            {
                foreach (BaseScript script in resource.Scripts.ToList())
                {
                    if (script.Handlers.Entries.TryGetValue(eventName, out EventHandlerEntry entry))
                    {
                        foreach (Delegate callback in entry.Callbacks.ToList())
                        {
                            RunAs(resource, () => BaseScript.Call(callback, args));
                        }
                    }
                }
                resource.Lua?.Trigger(eventName, args);
            }
        }

        internal object InvokeExport(string resourceName, string name, object[] args)
        {
            Resource resource = Find(resourceName);
            Delegate method = resource == null || resource.State == "stopped" ? null :
                resource.Scripts.Select(s => s.ExportList.Methods.TryGetValue(name, out Delegate m) ? m : null).FirstOrDefault(m => m != null);
            if (method == null)
            {
                throw new InvalidOperationException("No such export " + name + " in resource " + resourceName);
            }
            object result = null;
            RunAs(resource, () => result = BaseScript.Call(method, args));
            return result;
        }

        internal void Start(string name)
        {
            Resource resource = Find(name);
            if (resource == null)
            {
                Print("Couldn't find resource " + name + ".");
                return;
            }
            if (resource.State != "stopped")
            {
                return;
            }
            resource.Metadata = ReadManifest(Path.Combine(resource.Path, "fxmanifest.lua"));
            resource.State = "starting";
            // Only server_script entries load; FXServer also runs shared_script entries on the
            // server and first starts the resources listed under dependency, and this stub does
            // neither.
            foreach (string script in resource.Meta("server_script"))
            {
                RunAs(resource, () => LoadScript(resource, script));
            }
            resource.State = "started";
            Print("Started resource " + resource.Name);
            TriggerEvent("onResourceStart", new object[] { resource.Name });
        }

        internal bool Stop(string name)
        {
            Resource resource = Find(name);
            if (resource == null || resource.State != "started")
            {
                return false;
            }
            Print("Stopping resource " + resource.Name);
            TriggerEvent("onResourceStop", new object[] { resource.Name });
            resource.State = "stopped";
            resource.Scripts.Clear();
            resource.Lua = null;
            return true;
        }

        private void LoadScript(Resource resource, string script)
        {
            string file = Path.Combine(resource.Path, script);
            // Files that are neither .net.dll nor .lua are skipped silently, whereas FXServer
            // would also run JavaScript server scripts.
            if (script.EndsWith(".net.dll", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseScript)) && !t.IsAbstract))
                {
                    resource.Scripts.Add((BaseScript)Activator.CreateInstance(type));
                }
            }
            else if (script.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
            {
                resource.Lua = resource.Lua ?? new LuaRuntime(this, resource);
                resource.Lua.Script.DoString(File.ReadAllText(file), null, resource.Name + "/" + script);
            }
        }

        private void Command(string line)
        {
            List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            string argument = words.Count > 1 ? words[1] : "";
            switch (words[0].ToLowerInvariant())
            {
                case "exec":
                    foreach (string configLine in File.ReadAllLines(Path.Combine(_folder, argument))) { Command(configLine); }
                    break;
                // Only set is handled; setr, sets and restart fall through to the default branch
                // and print "No such command", while FXServer accepts them.
                case "set":
                    Convars[argument] = words.Count > 2 ? words[2] : "";
                    break;
                case "start":
                    Start(argument);
                    break;
                case "ensure":
                    Stop(argument);
                    Start(argument);
                    break;
                case "stop":
                    Stop(argument);
                    break;
                default:
                    if (Commands.TryGetValue(words[0], out Tuple<Resource, Closure> command) && command.Item1.State == "started")
                    {
                        RunAs(command.Item1, () => command.Item2.Call(0, words.Skip(1).ToArray(), line));
                    }
                    else
                    {
                        Print("No such command " + words[0] + ".");
                    }
                    break;
            }
        }

        private void Loop()
        {
            Main = this;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
            DateTime nextTick = DateTime.UtcNow;
            while (!_queue.IsCompleted)
            {
                if (_queue.TryTake(out Action action, 10))
                {
                    try { action(); }
                    catch (Exception exception) { Print("SCRIPT ERROR: " + exception.Message); }
                }
                if (DateTime.UtcNow >= nextTick)
                {
                    nextTick = DateTime.UtcNow.AddMilliseconds(50);
                    RunTicks();
                }
            }
        }

        /// <summary>
        /// Calls each Tick handler again once the task of its last call has finished.
        /// </summary>
        private void RunTicks()
        {
            foreach (Resource resource in Resources.Where(r => r.State == "started").ToList())
            {
                foreach (BaseScript script in resource.Scripts.ToList())
                {
                    foreach (Func<Task> tick in script.Ticks.Keys.ToList())
                    {
                        if (script.Ticks[tick].IsCompleted)
                        {
                            RunAs(resource, () => script.Ticks[tick] = tick() ?? Task.CompletedTask);
                        }
                    }
                }
            }
        }

        private T Run<T>(Func<T> function)
        {
            if (Main == this)
            {
                return function();
            }
            var completion = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { completion.SetResult(function()); }
                catch (Exception exception) { completion.SetException(exception); }
            });
            return completion.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Every folder under resources/ with an fxmanifest.lua is a resource; [category] folders
        /// are searched further.
        /// </summary>
        private void Scan(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string directory in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(directory);
                if (File.Exists(Path.Combine(directory, "fxmanifest.lua")))
                {
                    Resources.Add(new Resource { Name = name, Path = directory, Metadata = ReadManifest(Path.Combine(directory, "fxmanifest.lua")) });
                }
                else if (name.StartsWith("["))
                {
                    Scan(directory);
                }
            }
        }

        /// <summary>
        /// Runs the manifest with MoonSharp: every call such as key 'value' or key { ... } records
        /// its values. A table given to a plural key (server_scripts) records them under the
        /// singular one (server_script).
        /// </summary>
        private static Dictionary<string, List<string>> ReadManifest(string file)
        {
            var metadata = new Dictionary<string, List<string>>();
            var script = new Script(CoreModules.Preset_HardSandbox);
            script.Globals.MetaTable = new Table(script);
            script.Globals.MetaTable["__index"] = DynValue.NewCallback((context, args) =>
            {
                string key = args[1].String;
                return DynValue.NewCallback((_, values) => Record(metadata, key, values[0]));
            });
            script.DoString(File.ReadAllText(file), null, file);
            return metadata;
        }

        private static DynValue Record(Dictionary<string, List<string>> metadata, string key, DynValue value)
        {
            if (value.Type == DataType.Table && key.EndsWith("s"))
            {
                key = key.Substring(0, key.Length - 1);
            }
            if (!metadata.TryGetValue(key, out List<string> list))
            {
                metadata[key] = list = new List<string>();
            }
            list.AddRange(value.Type == DataType.Table ? value.Table.Values.Select(v => v.ToPrintString()) : new[] { value.ToPrintString() });
            // Extra data, as in key 'value' { ... }, is accepted and not recorded.
            return DynValue.NewCallback((context, extra) => DynValue.Nil);
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly Server _server;

            public MainThreadContext(Server server) => _server = server;

            public override void Post(SendOrPostCallback callback, object state) => _server.Post(() => callback(state));
        }
    }

    internal sealed class Resource
    {
        public string Name = "";
        public string Path = "";
        public string State = "stopped";
        public Dictionary<string, List<string>> Metadata = new Dictionary<string, List<string>>();
        public readonly List<BaseScript> Scripts = new List<BaseScript>();
        public LuaRuntime Lua;

        public List<string> Meta(string key) => Metadata.TryGetValue(key, out List<string> values) ? values : new List<string>();
    }
}
