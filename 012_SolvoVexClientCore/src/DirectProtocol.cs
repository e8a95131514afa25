/*
 * Direct channel kinds, numbered from 1, and the default direct port.
 */
namespace SolvoVex.Client.Core;
public enum DirectChannelKind { View = 1, Control, Data, Video = View, SecureAttention = Control }
public static class DirectProtocol
{
    public const int DefaultPort = 52755;
}
