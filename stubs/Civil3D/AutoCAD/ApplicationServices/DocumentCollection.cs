// Stand-in for the Civil 3D / AutoCAD .NET API: the open documents.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices;

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

public delegate void ExecuteInApplicationContextCallback(object data);

/// <summary>
/// The documents open in the host, one of them active.
/// </summary>
public class DocumentCollection : IEnumerable
{
    private readonly List<Document> _documents = new();
    private Document? _active;

    public event DocumentCollectionEventHandler? DocumentActivated;
    public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

    /// <summary>
    /// True while code runs through <see cref="ExecuteInApplicationContext"/>, outside any command.
    /// </summary>
    public bool IsApplicationContext { get; private set; }

    /// <summary>
    /// Whether the user may switch drawings; the stand-in only keeps what is set.
    /// </summary>
    public bool DocumentActivationEnabled { get; set; } = true;

    public Document? MdiActiveDocument
    {
        get => _active;
        set
        {
            if (value == null || ReferenceEquals(value, _active))
            {
                return;
            }

            _active = value;
            HostApplicationServices.WorkingDatabase = value.Database;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }

    /// <summary>
    /// Opens a drawing (the stand-in's JSON description, README) and makes it the active document.
    /// </summary>
    public Document Open(string fileName)
    {
        var document = new Document(Database.ReadDrawingFile(fileName));
        _documents.Add(document);
        MdiActiveDocument = document;
        return document;
    }

    /// <summary>
    /// Adds a document over a database built in memory and makes it the active document.
    /// </summary>
    public Document Add(Database database)
    {
        var document = new Document(database);
        _documents.Add(document);
        MdiActiveDocument = document;
        return document;
    }

    public void Close(Document document)
    {
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        _documents.Remove(document);
        document.MarkDisposed();
        if (ReferenceEquals(_active, document))
        {
            _active = null;
            MdiActiveDocument = _documents.LastOrDefault();
        }
    }

    public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data)
    {
        var wasApplicationContext = IsApplicationContext;
        IsApplicationContext = true;
        try
        {
            callback(data);
        }
        finally
        {
            IsApplicationContext = wasApplicationContext;
        }
    }

    public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
}

public class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) => Document = document;

    public Document Document { get; }
}
