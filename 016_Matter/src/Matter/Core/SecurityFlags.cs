/*
 * SessionMask selects the two low bits holding the session type; the rest are single flags.
 */
namespace Matter.Core;

[Flags]
public enum SecurityFlags : byte
{
    UnicastSession = 0x00,
    GroupSession = 0x01,
    SessionMask = 0x03,
    MessageExtensions = 0x20,
    ControlMessage = 0x40,
    Privacy = 0x80,
}
