/*
 * Flags enum of crash sources; bit values combine, with None as zero.
 */
using System;
using System.Security.Cryptography;

namespace EVMENIX.Civil3D.DesktopHost;

[Flags]
internal enum DesktopCrashSourceKind
{
    None = 0,
    WerDump = 1 << 0,
    CerSession = 1 << 1,
    AutoCadCrashLog = 1 << 2
}
