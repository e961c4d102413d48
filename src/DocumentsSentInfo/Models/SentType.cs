/*
 * Channels through which a document can be recorded as sent.
 */
namespace CustomSharedLib.DocumentsSentInfo.Models;

public enum SentType
{
    EMAIL,
    SMS,
    OTHER,
    Web,
    GRPC
}
