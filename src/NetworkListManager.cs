using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Interop.Microsoft
{
    /// <summary>
    /// NLM_NETWORK_CATEGORY: the location category Windows gives a network.
    /// </summary>
    public enum NLM_NETWORK_CATEGORY
    {
        NLM_NETWORK_CATEGORY_PUBLIC = 0,
        NLM_NETWORK_CATEGORY_PRIVATE = 1,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 2
    }

    /// <summary>
    /// Network List Manager (netprofm) INetworkListManager. Methods are in vtable order; the
    /// ones ahead of GetNetworkConnections are declared to keep the slots in place.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkListManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworks(int flags);

        INetwork GetNetwork(Guid networkId);

        IEnumNetworkConnections GetNetworkConnections();
    }

    /// <summary>
    /// Network List Manager IEnumNetworkConnections. Its first slot, get__NewEnum, gives the
    /// IEnumVARIANT that foreach walks.
    /// </summary>
    [ComImport]
    [Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IEnumNetworkConnections : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Network List Manager INetworkConnection.
    /// </summary>
    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkConnection
    {
        INetwork GetNetwork();
    }

    /// <summary>
    /// Network List Manager INetwork. Methods are in vtable order; the ones between GetName and
    /// GetCategory are declared to keep the slots in place.
    /// </summary>
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetwork
    {
        string GetName();

        void SetName(string networkNewName);

        string GetDescription();

        void SetDescription(string description);

        Guid GetNetworkId();

        int GetDomainType();

        IEnumNetworkConnections GetNetworkConnections();

        void GetTimeCreatedAndConnected(out uint lowDateTimeCreated, out uint highDateTimeCreated, out uint lowDateTimeConnected, out uint highDateTimeConnected);

        bool IsConnectedToInternet
        {
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
        }

        bool IsConnected
        {
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
        }

        int GetConnectivity();

        NLM_NETWORK_CATEGORY GetCategory();

        void SetCategory(NLM_NETWORK_CATEGORY newCategory);
    }

    /// <summary>
    /// Holds a COM object for a using block and releases it with Marshal.ReleaseComObject on
    /// Dispose.
    /// </summary>
    public class ComObject<T> : IDisposable where T : class
    {
        public ComObject(T obj)
        {
            this.obj = obj;
        }

        public T obj { get; private set; }

        public bool IsNull
        {
            get { return obj == null; }
        }

        public void Dispose()
        {
            if (obj != null)
            {
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
        }
    }
}
