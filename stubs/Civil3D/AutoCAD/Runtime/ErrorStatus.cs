// Stand-in for the Civil 3D / AutoCAD .NET API: the error codes carried by Runtime.Exception.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Error codes raised by the stand-in (a subset of the host's).</summary>
public enum ErrorStatus
{
    NotApplicable,
    InvalidInput,
    KeyNotFound,
    KeywordNotFound,
    DuplicateRecordName,
    AlreadyInDb,
    NoDatabase,
    WrongDatabase,
    NullObjectId,
    WasErased,
    NotOpenForRead,
    NotOpenForWrite,
    NotTopTransaction,
    NoActiveTransactions,
    RegappIdNotFound,
    OnLockedLayer,
    InvalidIndex,
    DegenerateGeometry,
}
