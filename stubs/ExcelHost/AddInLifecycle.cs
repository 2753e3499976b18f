// Stand-in for Microsoft Excel as the add-in's host, used to run the add-in on Linux/Mono; not
// Excel itself. This file makes the add-in's lifecycle calls.

using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ExcelHost
{
    /// <summary>
    /// Excel reaches a COM add-in through IDTExtensibility2, which it knows by its IID. The add-in
    /// keeps a local copy of that interface marked [TypeIdentifier], which other assemblies cannot
    /// name, so the host finds it on the add-in by the same IID and calls its methods.
    /// </summary>
    internal static class AddInLifecycle
    {
        private static readonly Guid Iid = new Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744");

        // The values of ext_ConnectMode.ext_cm_Startup and ext_DisconnectMode.ext_dm_HostShutdown.
        private const int ConnectAtStartup = 1;
        private const int HostShutdown = 0;

        internal static void OnConnection(object addIn, object application)
        {
            Call(addIn, "OnConnection", application, ConnectAtStartup, null, new object[0]);
        }

        internal static void OnStartupComplete(object addIn)
        {
            Call(addIn, "OnStartupComplete", (object)new object[0]);
        }

        internal static void OnBeginShutdown(object addIn)
        {
            Call(addIn, "OnBeginShutdown", (object)new object[0]);
        }

        internal static void OnDisconnection(object addIn)
        {
            Call(addIn, "OnDisconnection", HostShutdown, new object[0]);
        }

        private static void Call(object addIn, string name, params object[] arguments)
        {
            Type contract = addIn.GetType().GetInterfaces().Single(item => item.GUID == Iid);
            MethodInfo method = contract.GetMethod(name);
            ParameterInfo[] parameters = method.GetParameters();
            // The modes travel as numbers, as over COM.
            object[] values = arguments.Select((value, index) => parameters[index].ParameterType.IsEnum
                ? Enum.ToObject(parameters[index].ParameterType, value) : value).ToArray();
            try
            {
                method.Invoke(addIn, values);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
