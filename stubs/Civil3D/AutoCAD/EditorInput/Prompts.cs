// Stand-in for the Civil 3D / AutoCAD .NET API: prompt options and results of the editor.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// This stub has only OK, Error and Cancel; AutoCAD's PromptStatus also has None, Keyword, Modeless
/// and Other.
/// </summary>
public enum PromptStatus
{
    OK = 5100,
    Error = -5001,
    Cancel = -5002
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string? stringResult)
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }

    public string? StringResult { get; }
}

public class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId objectId)
        : base(status, null) => ObjectId = objectId;

    public ObjectId ObjectId { get; }
}

public class PromptOpenFileOptions
{
    public PromptOpenFileOptions(string message) => Message = message;

    public string Message { get; set; }

    public string? Filter { get; set; }

    public string? InitialDirectory { get; set; }
}

public class PromptFileNameResult : PromptResult
{
    internal PromptFileNameResult(PromptStatus status, string? fileName) : base(status, fileName) { }
}

public class PromptStringOptions
{
    public PromptStringOptions(string message) => Message = message;

    public string Message { get; set; }

    public bool AllowSpaces { get; set; }

    public string? DefaultValue { get; set; }

    public bool UseDefaultValue { get; set; }
}

public class PromptSelectionOptions
{
    public string? MessageForAdding { get; set; }

    public bool AllowDuplicates { get; set; }

    public bool SingleOnly { get; set; }

    public bool SinglePickInSpace { get; set; }
}

public class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
    {
        Status = status;
        Value = value;
    }

    public PromptStatus Status { get; }

    public SelectionSet? Value { get; }
}

/// <summary>
/// The objects a selection found.
/// </summary>
public class SelectionSet : IEnumerable<SelectedObject>, IDisposable
{
    private readonly List<SelectedObject> _objects;

    internal SelectionSet(IEnumerable<ObjectId> ids) => _objects = ids.Select(id => new SelectedObject(id)).ToList();

    public ObjectId[] GetObjectIds() => _objects.Select(o => o.ObjectId).ToArray();

    /// <summary>
    /// Dispose does nothing in this stub, while AutoCAD's SelectionSet releases its native
    /// selection set here.
    /// </summary>
    public void Dispose()
    {
    }

    public IEnumerator<SelectedObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class SelectedObject
{
    internal SelectedObject(ObjectId objectId) => ObjectId = objectId;

    public ObjectId ObjectId { get; }
}
