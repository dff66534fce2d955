using System;
using System.Runtime.InteropServices;
using DorreZo;

namespace DorreZo
{
    /// <summary>
    /// COM clients bind by these DispIds, so keep each number unchanged.
    /// </summary>
    [Guid("4BE99B2C-B135-477b-8137-7310C7E1A465")]

    public interface SelnovikMTCInterface
    {
        [DispId(1)]
        void initDll();
        
        [DispId(2)]
        void WriteOnly(string msg);

        [DispId(3)]
        string ReadSync();
        [DispId(4)]
        int FindTheUniversalControl(int ID);
        }

    /// <summary>
    /// Event source of GlobCom. GlobCom raises no event, so it has no members.
    /// </summary>
    [Guid("6D3A2F41-8C57-4E0B-9A1D-2B7E5C903F16")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface SelnovikMTCEvents
    {
    }
}
