// Stand-in for the Civil 3D / AutoCAD .NET API: a document's editor; messages go to standard output and prompts are answered from a queue.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// A document's editor. There is no user here: prompts take their answers from <see cref="AnswerPromptsWith"/>
/// (a string, or an entity's handle in hex) and are cancelled when none is left.
/// </summary>
public class Editor
{
    private readonly Queue<string> _answers = new();
    private ObjectId[] _impliedSelection = Array.Empty<ObjectId>();

    internal Editor(Document document) => Document = document;

    public Document Document { get; }

    public void AnswerPromptsWith(IEnumerable<string> answers)
    {
        _answers.Clear();
        foreach (var answer in answers)
        {
            _answers.Enqueue(answer);
        }
    }

    public void WriteMessage(string message) => Console.Write(message.Replace("\n", Environment.NewLine));

    public void Regen()
    {
    }

    public void UpdateScreen()
    {
    }

    private ViewTableRecord _currentView = new();

    /// <summary>
    /// A copy of the view last set with <see cref="SetCurrentView"/>.
    /// </summary>
    public ViewTableRecord GetCurrentView() => CopyView(_currentView);

    public void SetCurrentView(ViewTableRecord view) => _currentView = CopyView(view);

    private static ViewTableRecord CopyView(ViewTableRecord view) => new()
    {
        CenterPoint = view.CenterPoint,
        Height = view.Height,
        Width = view.Width,
        Target = view.Target,
        ViewDirection = view.ViewDirection
    };

    public void SetImpliedSelection(ObjectId[] selectedObjects) => _impliedSelection = selectedObjects ?? Array.Empty<ObjectId>();

    public PromptResult GetString(PromptStringOptions options)
    {
        WriteMessage(options.Message);
        if (!_answers.TryDequeue(out var answer))
        {
            return new PromptResult(PromptStatus.Cancel, null);
        }

        WriteMessage($" {answer}\n");
        return new PromptResult(PromptStatus.OK, answer.Length == 0 && options.UseDefaultValue ? options.DefaultValue : answer);
    }

    /// <summary>
    /// The file dialog: the next answer is the chosen file's path (a relative one is taken from the
    /// options' initial directory).
    /// </summary>
    public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
    {
        WriteMessage(options.Message);
        if (!_answers.TryDequeue(out var answer) || answer.Length == 0)
        {
            return new PromptFileNameResult(PromptStatus.Cancel, null);
        }

        WriteMessage($" {answer}\n");
        return new PromptFileNameResult(PromptStatus.OK, Path.Combine(options.InitialDirectory ?? string.Empty, answer));
    }

    /// <summary>
    /// Picks the entity whose handle is the next answer.
    /// </summary>
    public PromptEntityResult GetEntity(string message)
    {
        WriteMessage(message);
        if (!_answers.TryDequeue(out var answer))
        {
            return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
        }

        WriteMessage($" {answer}\n");
        var id = FindByHandle(answer);
        return id.IsNull ? new PromptEntityResult(PromptStatus.Error, id) : new PromptEntityResult(PromptStatus.OK, id);
    }

    /// <summary>
    /// Selects the entities whose handles the next answer lists (comma separated), or "ALL", that pass the filter;
    /// the implied selection, if any, is taken first.
    /// </summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        WriteMessage(options.MessageForAdding ?? "\nSelect objects:");
        IEnumerable<ObjectId> candidates;
        if (_impliedSelection.Length > 0)
        {
            candidates = _impliedSelection;
            _impliedSelection = Array.Empty<ObjectId>();
        }
        else if (_answers.TryDequeue(out var answer))
        {
            WriteMessage($" {answer}\n");
            candidates = string.Equals(answer, "ALL", StringComparison.OrdinalIgnoreCase)
                ? ModelSpaceIds()
                : answer.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(FindByHandle).Where(id => !id.IsNull);
        }
        else
        {
            return new PromptSelectionResult(PromptStatus.Cancel, null);
        }

        var selected = Filter(candidates, filter).ToList();
        if (options.SingleOnly && selected.Count > 1)
        {
            selected = selected.Take(1).ToList();
        }

        return Result(selected);
    }

    public PromptSelectionResult SelectAll(SelectionFilter? filter) => Result(Filter(ModelSpaceIds(), filter).ToList());

    public PromptSelectionResult SelectAll() => SelectAll(null);

    private static PromptSelectionResult Result(List<ObjectId> ids) =>
        ids.Count == 0
            ? new PromptSelectionResult(PromptStatus.Error, null)
            : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));

    private ObjectId FindByHandle(string hex)
    {
        try
        {
            return Document.Database.GetObjectId(false, new Handle(Convert.ToInt64(hex.Trim(), 16)), 0);
        }
        catch (System.Exception)
        {
            return ObjectId.Null;
        }
    }

    private List<ObjectId> ModelSpaceIds()
    {
        var database = Document.Database;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Where(id => !id.IsErased).ToList();
    }

    private IEnumerable<ObjectId> Filter(IEnumerable<ObjectId> ids, SelectionFilter? filter)
    {
        if (filter == null)
        {
            return ids.ToList();
        }

        var database = Document.Database;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        return ids.Where(id => transaction.GetObject(id, OpenMode.ForRead) is Entity entity && filter.Matches(entity)).ToList();
    }
}
