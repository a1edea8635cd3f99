/*
 * Routes named actions to public methods of Broker subclasses. The static constructor scans the
 * entry assembly once and fills a shared path-to-method table. Invoke looks a path up and builds a
 * new subclass instance for each call. It hands that instance the request and response through
 * init, then runs the method between the OnLoad and OnUnload hooks. Scan failures are logged
 * rather than thrown; if GetTypes fails the table stays empty and every Invoke returns false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Gob.Logging;


using Jalmevik.FWS;
namespace Gob.Net
{
    public class Broker
    {
        public static readonly Dictionary<string, MethodInfo> _methods;
        static Broker()
        {
            _methods = new Dictionary<string, MethodInfo>();
            string e_asmname = null;
            try
            {
                e_asmname = "<Default>";
                _catch_asm(Assembly.GetEntryAssembly());
            }
            catch (Exception x)
            {
                // GetBaseException unwraps nested inner exceptions so the log shows the root
                // cause. For a ReflectionTypeLoadException the first loader exception is logged,
                // or the wrapper itself when that list is empty.
                Exception y = x.GetBaseException();
                var xt = y as ReflectionTypeLoadException;
                if (xt != null)
                {
                    var xte = (xt.LoaderExceptions.Length > 0) ? xt.LoaderExceptions[0] : xt;
                    Logger.Warning($"Error(1732): <{e_asmname}> {xte.GetType()} {xte.Message}");
                    Logger.Debug(xt.StackTrace);
                }
                else
                {
                    Logger.Warning($"Error(1732): <{e_asmname}> {y.GetType()} {y.Message}");
                    Logger.Debug(y.StackTrace);
                }
            }
        }


        public BrokerRequest Request { get; private set; }
        public BrokerResponse Response { get; private set; }

        protected internal virtual void OnLoad()
        {
        }

        protected internal virtual void OnUnload()
        {
        }

        internal void init(BrokerRequest request, BrokerResponse response)
        {
            Request = request;
            Response = response;
        }

        /// <summary>
        /// Lookup ignores case because both the stored keys and the argument are lower-cased, so
        /// "/Server/Token/Login" matches "/server/token/login". An exception from the action,
        /// wrapped by MethodInfo.Invoke in TargetInvocationException, reaches the caller after
        /// OnUnload.
        /// </summary>
        internal static bool Invoke(string method, BrokerRequest request, BrokerResponse response)
        {
            string me = method.ToLower();

            if (_methods.ContainsKey(me))
            {
                MethodInfo method_to_call = _methods[me];
                // A new instance is made per call, so no instance state carries between requests.
                // The type needs a public parameterless constructor.
                var o = Activator.CreateInstance(method_to_call.ReflectedType) as Broker;
                o.init(request, response);
                var attr = g.xapi.attr<Jalmevik.ActionConfigAttribute>(method_to_call, false);
                // Without ActionConfigAttribute the hooks run. With it they run only when NeedInit
                // is true, and NeedInit defaults to false.
                var need_init = attr == null || attr.NeedInit;
                if (need_init)
                {
                    // OnLoad sits outside the try, so if it throws, both the action and OnUnload
                    // are skipped.
                    o.OnLoad();
                }
                try
                {
                    method_to_call.Invoke(o, null);
                }
                finally
                {
                    if (need_init)
                    {
                        o.OnUnload();
                    }
                }
                return true;
            }
            else
            {
                Logger.Error("Action <" + method + "> not found");
                return false;
            }

        }
        /// <summary>
        /// If GetTypes fails the exception propagates, so the constructor's catch logs it along
        /// with any other failure.
        /// </summary>
        internal static void _catch_asm(Assembly asm)
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch
            {
                throw;
            }
            foreach (var t in types)
            {
                if (t.IsAbstract)
                {
                    continue;
                }
                if (!t.IsSubclassOf(typeof(Broker)))
                {
                    continue;
                }
                foreach (var m in t.GetMethods())
                {
                    if  (m.ReturnType!=typeof(void) ||
                                m.GetParameters().Length>0)
                    {
                        continue;
                    }
                    // Example: method Login on type Gob.Api.User gives "/gob/api/user/login" after
                    // lower-casing. A type named Action, in any namespace, maps to
                    // "/server/token/<method>", and a later duplicate key overwrites the earlier
                    // one.
                    string name = "/" + t.FullName.Replace('.', '/') + "/" + m.Name;
                    if (t.Name == "Action")
                    {
                        name = "/Server/Token/" + m.Name;
                    }
                    _methods[name.ToLower()] = (m);
                }

            }
        }

    }
}
