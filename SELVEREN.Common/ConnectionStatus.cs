/*
 * Reports internet connectivity by calling the native connected-state query afresh on every read
 * of the property.
 */
namespace SELVEREN.Common
{
    public static class ConnectionStatus
    {
        public static bool InternetConnectionActive
        {
            get
            {
                var state = InternetConnectionState.None;

                var isConnected = NativeMethods.InternetGetConnectedState(ref state, 0); 
                return isConnected;
            }
        }
    }
}
