// Part of the FXServer stand-in: the Lua server scripts of one resource, run with MoonSharp, with
// the functions that rf-license's HTTP bridge and the example products call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Serialization.Json;

namespace CitizenFX.Core
{
    internal sealed class LuaRuntime
    {
        private static readonly HttpClient Http = new HttpClient();
        internal readonly Script Script = new Script(CoreModules.Preset_Default);
        internal readonly Dictionary<string, List<Closure>> Handlers = new Dictionary<string, List<Closure>>();
        private readonly Server _server;
        private readonly Resource _resource;

        public LuaRuntime(Server server, Resource resource)
        {
            _server = server;
            _resource = resource;
            Table globals = Script.Globals;
            globals["print"] = DynValue.NewCallback((context, args) =>
            {
                server.Print(string.Join("\t", args.GetArray().Select(value => value.ToPrintString())));
                return DynValue.Nil;
            });
            globals["GetCurrentResourceName"] = (Func<string>)(() => resource.Name);
            globals["AddEventHandler"] = (Action<string, Closure>)((eventName, handler) =>
            {
                if (!Handlers.TryGetValue(eventName, out List<Closure> list))
                {
                    Handlers[eventName] = list = new List<Closure>();
                }
                list.Add(handler);
            });
            globals["TriggerEvent"] = DynValue.NewCallback((context, args) =>
            {
                server.TriggerEvent(args[0].String, args.GetArray(1).Select(value => value.ToObject()).ToArray());
                return DynValue.Nil;
            });
            globals["RegisterCommand"] = (Action<string, Closure>)((name, handler) => server.Commands[name] = Tuple.Create(resource, handler));
            globals["PerformHttpRequest"] = (Action<string, Closure, string, string, Table>)PerformHttpRequest;
            var json = new Table(Script);
            json["encode"] = (Func<Table, string>)JsonTableConverter.TableToJson;
            json["decode"] = (Func<string, Table>)(text => JsonTableConverter.JsonToTable(text, Script));
            globals["json"] = json;
            // This table can only be indexed, not called as exports('name', fn) as in FiveM, and
            // it reaches only exports of .NET scripts, because InvokeExport searches there alone.
            globals["exports"] = Proxy(resourceName => DynValue.NewTable(Proxy(exportName => DynValue.NewCallback((context, args) =>
            {
                // exports['res']:Fn(...) passes the proxy table first.
                object[] values = args.GetArray(args.IsMethodCall ? 1 : 0).Select(value => value.ToObject()).ToArray();
                return DynValue.FromObject(Script, server.InvokeExport(resourceName, exportName, values));
            }))));
        }

        public void Trigger(string eventName, object[] args)
        {
            if (Handlers.TryGetValue(eventName, out List<Closure> list))
            {
                foreach (Closure handler in list.ToList())
                {
                    _server.RunAs(_resource, () => handler.Call(args));
                }
            }
        }

        /// <summary>
        /// A table whose every key reads as the given function of that key.
        /// </summary>
        private Table Proxy(Func<string, DynValue> lookup)
        {
            var table = new Table(Script) { MetaTable = new Table(Script) };
            table.MetaTable["__index"] = DynValue.NewCallback((context, args) => lookup(args[1].String));
            return table;
        }

        /// <summary>
        /// Makes a real request and calls back on the main thread with (statusCode, body, headers,
        /// error). FXSERVER_HTTP_HOSTS="host=http://127.0.0.1:port,..." sends a named host elsewhere.
        /// </summary>
        private void PerformHttpRequest(string url, Closure callback, string method, string data, Table headers)
        {
            Uri uri = new Uri(url);
            foreach (string[] mapping in (Environment.GetEnvironmentVariable("FXSERVER_HTTP_HOSTS") ?? "").Split(',').Select(entry => entry.Split(new[] { '=' }, 2)))
            {
                if (mapping.Length == 2 && string.Equals(mapping[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    uri = new Uri(new Uri(mapping[1].Trim()), uri.PathAndQuery);
                }
            }
            var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? "GET" : method), uri);
            if (!string.IsNullOrEmpty(data))
            {
                request.Content = new StringContent(data);
                request.Content.Headers.ContentType = null;
            }
            foreach (TablePair header in headers?.Pairs ?? Enumerable.Empty<TablePair>())
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key.String, header.Value.String))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key.String, header.Value.String);
                }
            }
            Task.Run(async () =>
            {
                int status = 0;
                string body = null, error = null;
                try
                {
                    using (HttpResponseMessage response = await Http.SendAsync(request))
                    {
                        status = (int)response.StatusCode;
                        body = await response.Content.ReadAsStringAsync();
                        error = response.IsSuccessStatusCode ? null : "HTTP " + status;
                    }
                }
                catch (Exception exception)
                {
                    error = exception.GetBaseException().Message;
                }
                // The headers argument is always nil here, while FiveM passes a table of the
                // response headers.
                _server.Post(() => _server.RunAs(_resource, () => callback.Call(status, body, DynValue.Nil, error)));
            });
        }
    }
}
