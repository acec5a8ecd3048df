// Stand-in for the Civil 3D / AutoCAD .NET API: the error codes carried by Runtime.Exception.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>Error codes raised by the stand-in (a subset of the host's).</summary>
public enum ErrorStatus
{
    OK = 0,
    NotApplicable,
    InvalidInput,
    KeyNotFound,
    KeywordNotFound,
    DuplicateKey,
    DuplicateRecordName,
    AlreadyInDb,
    NotInDatabase,
    NoDatabase,
    WrongDatabase,
    NullObjectId,
    WasErased,
    WasOpenForWrite,
    NotOpenForRead,
    NotOpenForWrite,
    NotTopTransaction,
    NoActiveTransactions,
    RegappIdNotFound,
    OnLockedLayer,
    InvalidIndex,
    FileNotFound,
    InvalidDwgVersion,
    DegenerateGeometry,
    NotImplementedYet,
}
