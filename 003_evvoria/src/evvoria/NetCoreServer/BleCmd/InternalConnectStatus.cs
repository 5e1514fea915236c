/*
 * Lists internal connection stages whose declaration order fixes their values, from Disconnected =
 * 0 through Ready = 5.
 */
namespace evvoria.NetCoreServer.BleCmd
{
    enum InternalConnectStatus
    {
        InternalConnectStatusDisconnected,
        InternalConnectStatusTryConnect,
        InternalConnectStatusBLEConnectBeforeInfo,
        InternalConnectStatusAfterGetOffset,
        InternalConnectStatusAfterGetStorageSpace,
        InternalConnectStatusReady,
    }
}
