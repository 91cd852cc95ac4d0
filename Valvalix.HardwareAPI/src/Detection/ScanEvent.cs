namespace Valvalix.HardwareAPI.Internal.Detection
{
    public interface IEndpoint
    {
        string address { get; }
    }

    public enum ScanEventType
    {
        Status,
        PacketReceived,
        HardwareInformationReceived,
        DeviceEnumerated,
        DeviceNameAvailable,
    }

    /// <summary>
    /// The serial-number and board-information request states have no message in the protocol and
    /// are never reported.
    /// </summary>
    public enum ScanTaskStatus
    {
        OperationInProgress,
        OperationInProgress_HandshakeSent,
        OperationInProgress_HandshakeReceived,
        OperationInProgress_SendingSerialNumberRequest,
        OperationInProgress_WaitingSerialNumberResponse,
        OperationInProgress_SerialNumberReceived,
        OperationInProgress_SendingHardwareInformationRequest,
        OperationInProgress_WaitingHardwareInformationResponse,
        OperationRejected_DeviceIncompatible,
        OperationFailure,
        OperationFailure_NoBoardInfo,
        OperationFailure_NoHandshakeResponse,
        OperationFailure_NoResponse,
        OperationFailure_Unknown,
        OperationSuccess,
        OperationSuccess_BoardInformationAvailable,
    }

    /// <summary>
    /// value is boxed as type says: ScanTaskStatus (Status), HeaderCode (PacketReceived), DeviceInfo
    /// (HardwareInformationReceived), Handedness (DeviceEnumerated) or string (DeviceNameAvailable).
    /// </summary>
    public class ScanEvent
    {
        public ScanEvent(ScanEventType type, object value)
        {
            this.type = type;
            this.value = value;
        }

        public ScanEventType type { get; }

        public object value { get; }
    }
}
