using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1Image represents any image that can be the source or target of a drawing operation.
    /// </summary>
    [ComImport]
    [Guid("65019f75-8da2-497c-b32c-dfa34e48ede6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1Image
    {
        /// <summary>
        /// Only the inherited ID2D1Resource slot is declared; methods added later would go after
        /// it.
        /// </summary>
        void GetFactory([Out] out ID2D1Factory factory);
    }
}
