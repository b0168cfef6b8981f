/*
 * Declares late-bound COM interfaces for the Windows Installer automation object. Installer looks
 * up a product attribute by product code and attribute name. It also lists the products that share
 * an upgrade code as a StringList, which can be counted or walked with foreach.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("000C1090-0000-0000-C000-000000000046")]
    public interface Installer
    {
        /// <summary>
        /// IndexerName renames the two-key indexer to ProductInfo; C# callers still write
        /// installer[productCode, attributeName].
        /// </summary>
        [IndexerName("ProductInfo")]
        [DispId(18)]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Attribute]
        {
            [DispId(18)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(40)]
        [return: MarshalAs(UnmanagedType.Interface)]
        StringList get_RelatedProducts([In, MarshalAs(UnmanagedType.BStr)] string UpgradeCode);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Item")]
    [Guid("000C1095-0000-0000-C000-000000000046")]
    public interface StringList : IEnumerable
    {
        /// <summary>
        /// The -4 DispId is the COM enumerator slot; the custom marshaler wraps it as an
        /// IEnumerator so that foreach works.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        [DispId(1)]
        int Count
        {
            [DispId(1)]
            get;
        }
    }
}
