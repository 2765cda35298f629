using System.Net.NetworkInformation;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     Mockable network interface components
    /// </summary>
    public interface INetworkInterfaceWrapper
    {
        /// <summary>
        /// This abstraction lets tests supply adapters; ThisPC queries NetworkInterface directly.
        /// </summary>
        NetworkAdapter[] GetAllNetworkInterfaces();
    }

}
