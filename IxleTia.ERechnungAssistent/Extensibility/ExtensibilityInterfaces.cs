/*
 * Declares locally the COM add-in connection interface IDTExtensibility2 and its two mode enums,
 * so no separate interop assembly is needed. The host calls the five members by DispId. The
 * TypeIdentifier attributes make these declarations type-equivalent to the type-library originals,
 * matched by GUID and identifier. Because of that, the GUIDs, DispIds, signatures and enum values
 * must stay exactly as declared.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
    /// <summary>
    /// ComImport with TypeIdentifier marks this as an embedded equivalent of the registered
    /// interface, which is identified by this IID.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Application and AddInInst arrive as IDispatch objects; custom is a SAFEARRAY of VARIANTs
        /// passed by reference.
        /// </summary>
        [DispId(1)]
        void OnConnection([In][MarshalAs(UnmanagedType.IDispatch)] object Application,
                          [In] ext_ConnectMode ConnectMode,
                          [In][MarshalAs(UnmanagedType.IDispatch)] object AddInInst,
                          [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode RemoveMode,
                             [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(3)]
        void OnAddInsUpdate([In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(4)]
        void OnStartupComplete([In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);

        [DispId(5)]
        void OnBeginShutdown([In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }

    /// <summary>
    /// The scope GUID and full name given here are what type equivalence matches on, so they must
    /// not be renamed.
    /// </summary>
    [Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
    [TypeIdentifier("ac0714f2-3d04-11d1-ae7d-00a0c90f26f4", "Extensibility.ext_ConnectMode")]
    public enum ext_ConnectMode
    {
        /// <summary>
        /// The numeric values are fixed by the type library; changing one would misread the mode
        /// the host passes in.
        /// </summary>
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3,
        ext_cm_Solution = 4,
        ext_cm_UISetup = 5
    }

    [Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
    [TypeIdentifier("ac0714f2-3d04-11d1-ae7d-00a0c90f26f4", "Extensibility.ext_DisconnectMode")]
    public enum ext_DisconnectMode
    {
        /// <summary>
        /// These values too must match the type library numbers the host sends to OnDisconnection.
        /// </summary>
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1,
        ext_dm_UISetupComplete = 2,
        ext_dm_SolutionClosed = 3
    }
}
