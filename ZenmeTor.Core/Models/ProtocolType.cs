/*
 * Protocol kinds start at 1, so zero matches no named protocol.
 */
namespace ZenmeTor.Core.Models;

public enum ProtocolType
{
    Rdp = 1,
    Ssh = 2,
    Sftp = 3,
    Vnc = 4,
    Ftp = 5,
    Ftps = 6,
}
