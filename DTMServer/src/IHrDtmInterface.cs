using System.Runtime.InteropServices;

namespace DTMServer
{
    /// <summary>
    /// HrDtm's own COM interface; the frame uses the FDT interfaces.
    /// </summary>
    [ComVisible(true)]
    public interface IHrDtmInterface
    {
    }
}
