using System.Runtime.InteropServices;

namespace ControlLibGui
{
    /// <summary>
    /// HrActiveX's own COM interface; the frame uses the FDT interfaces.
    /// </summary>
    [ComVisible(true)]
    public interface IHrActiveX
    {
    }
}
