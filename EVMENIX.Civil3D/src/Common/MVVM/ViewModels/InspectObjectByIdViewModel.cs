using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Looks up an object of the drawing by its handle (hexadecimal, e.g. "2F4"), lists its main
    /// properties and highlights it while it is inspected. The highlight is removed by
    /// <see cref="ResetTransientDrawableObject"/>.
    /// </summary>
    public sealed class InspectObjectByIdViewModel : ViewModelBase
    {
        private readonly CadDocumentSession _session;
        private ObjectId _highlightedId = ObjectId.Null;
        private string _objectIdText;
        private string _statusMessage;

        public InspectObjectByIdViewModel(CadDocumentSession session)
        {
            _session = session;
            InspectCommand = new RelayCommand(_ => Inspect());
        }

        /// <summary>
        /// The handle typed by the user.
        /// </summary>
        public string ObjectIdText
        {
            get => _objectIdText;
            set
            {
                _objectIdText = value;
                OnPropertyChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The inspected object's properties, one node each.
        /// </summary>
        public ObservableCollection<JsonNode> Properties { get; } = new ObservableCollection<JsonNode>();

        public ICommand InspectCommand { get; }

        /// <summary>
        /// Finds the object named by <see cref="ObjectIdText"/>, lists its properties and
        /// highlights it in place of the object inspected before.
        /// </summary>
        public void Inspect()
        {
            ResetTransientDrawableObject();
            Properties.Clear();

            Database database = _session?.Database;
            if (database == null || _session.IsInvalidated)
            {
                StatusMessage = "The drawing is no longer open.";
                return;
            }

            string text = ObjectIdText?.Trim() ?? string.Empty;
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handleValue)
                || !database.TryGetObjectId(new Handle(handleValue), out ObjectId id)
                || id.IsNull
                || id.IsErased)
            {
                StatusMessage = $"No object with handle '{text}'.";
                return;
            }

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBObject dbObject = transaction.GetObject(id, OpenMode.ForRead);
                Properties.Add(new JsonNode("Handle", dbObject.Handle.ToString()));
                Properties.Add(new JsonNode("Type", dbObject.GetType().Name));
                if (dbObject is Entity entity)
                {
                    Properties.Add(new JsonNode("Layer", entity.Layer));
                    entity.Highlight();
                    _highlightedId = id;
                }

                transaction.Commit();
            }

            StatusMessage = null;
        }

        /// <summary>
        /// Removes the highlight of the inspected object, if any; safe to call more than once.
        /// </summary>
        public void ResetTransientDrawableObject()
        {
            ObjectId id = _highlightedId;
            _highlightedId = ObjectId.Null;
            if (id.IsNull || id.IsErased || _session?.Database == null)
            {
                return;
            }

            try
            {
                using (Transaction transaction = _session.Database.TransactionManager.StartTransaction())
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity)
                    {
                        entity.Unhighlight();
                    }

                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                // The object may have gone with the drawing; there is nothing left to unhighlight.
            }
        }
    }
}
