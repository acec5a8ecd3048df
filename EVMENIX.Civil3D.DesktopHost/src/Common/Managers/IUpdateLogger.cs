/*
 * Logs update messages and exceptions, with an explicit buffer flush.
 */
using System;

namespace EVMENIX.Civil3D.Common.Managers;

public interface IUpdateLogger
{
    void LogMessage(string message);

    void LogException(string message, Exception ex);

    void FlushLogBuffer();
}
