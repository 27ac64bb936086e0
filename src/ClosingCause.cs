/*
 * Lists the reasons a session can be closed; the binary formatter reports BadCommandHeader and
 * IllegalCommandPacket through it.
 */
namespace Garrino.Efir.Communication
{
    public enum ClosingCause
    {
        NotSpecified,
        StoppingService,
        BeginSendErr,
        EndSendErr,
        EndSendUserCosedConnection,
        BeginRecieveErr,
        EndRecieveErr,
        EndRecieveUserCosedConnection,
        BadCommandHeader,
        IllegalCommandPacket,
        UserOnlineQueueFull,
        ModuleDisconnection
    } // ClosingCause
}
