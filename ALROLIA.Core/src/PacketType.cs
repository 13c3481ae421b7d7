/*
 * Names the kinds of messages passed between the two ends of a session: handshake and key
 * exchange, consent, screen and video frames, input, chat, clipboard, files, audio, monitors,
 * pings and trust checks.
 */
namespace ALROLIA.Core
{
    /// <summary>
    /// Packet types used in communication
    /// </summary>
    public enum PacketType
    {
        /// <summary>
        /// No member sets a value, so values count up from 0 in declaration order: Handshake is 0
        /// and ScreenData is 1, and inserting a member shifts every later value.
        /// </summary>
        Handshake,
        ScreenData,
        ScreenChunk,
        MouseInput,
        KeyInput,
        Disconnect,
        AuthenticationResponse,
        AccessGranted,
        AccessDenied,
        EncryptionKey,
        EcdhPublicKey,
        EcdhHandshakeComplete,
        ConnectionRequest,
        ConsentGranted,
        ConsentDenied,
        ConsentTimeout,
        ChatMessage,
        ClipboardText,
        ClipboardRequest,
        FileMetadata,
        FileChunk,
        FileTransferAck,
        FileTransferResume,
        FileTransferReject,
        SessionStart,
        SessionEnd,
        UacPromptDetected,
        UacPromptCleared,
        PingRequest,
        PingResponse,
        BandwidthFeedback,
        VideoCodecInfo,
        H264Frame,
        AudioFrame,
        MonitorList,
        MonitorSelect,
        SecureDesktopFrame,
        VoiceFrame,
        FileTransferComplete,
        FileTransferCancel,
        TrustChallenge,
        TrustProof,
    }
}
