/*
 * Lets the user pick a file through an open-file dialog and, when deserialization is on, parses it
 * as JSON into a tree of JsonNode items for display. Browse assigns SelectedFilePath, whose setter
 * raises change notification and then calls LoadFile. LoadFile resets Nodes and ErrorMessage
 * before rebuilding them. BuildChildren and BuildNode call each other recursively, so objects and
 * arrays become parent nodes and scalars become leaves.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// The JSON file chooser of <c>FileBrowserView</c>. With <c>deserialize</c> set, the chosen
    /// file is read and shown as a tree of <see cref="JsonNode"/>s.
    /// </summary>
    public sealed class FileBrowserViewModel : ViewModelBase
    {
        /// <summary>
        /// Fixed at construction. When false, setting SelectedFilePath only stores the path, and
        /// Nodes keeps whatever it held.
        /// </summary>
        private readonly bool _deserialize;
        private string _selectedFilePath;
        private string _errorMessage;

        public FileBrowserViewModel(bool deserialize = true)
        {
            _deserialize = deserialize;
            BrowseCommand = new RelayCommand(_ => Browse());
        }

        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set
            {
                _selectedFilePath = value;
                OnPropertyChanged();
                // Runs on every assignment, including the same path again, so the tree is re-read
                // from disk each time.
                if (_deserialize)
                {
                    LoadFile(value);
                }
            }
        }

        /// <summary>
        /// The chosen file's content; empty when the file is not read or could not be read.
        /// </summary>
        public ObservableCollection<JsonNode> Nodes { get; } = new ObservableCollection<JsonNode>();

        /// <summary>
        /// Why the chosen file could not be read; null when it was.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                _errorMessage = value;
                OnPropertyChanged();
            }
        }

        public ICommand BrowseCommand { get; }

        /// <summary>
        /// Reads the JSON file into <see cref="Nodes"/>.
        /// </summary>
        public void LoadFile(string path)
        {
            // Clearing first means a failed load never leaves an earlier file's nodes next to the
            // new error message.
            Nodes.Clear();
            ErrorMessage = null;
            // A null, empty or whitespace path ends here with no nodes and no error.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // The file is parsed fully before anything is added, so a parse error leaves Nodes
                // empty. The root token is not itself a node: its members or items become the
                // top-level entries.
                JToken root = JToken.Parse(File.ReadAllText(path));
                foreach (JsonNode node in BuildChildren(root))
                {
                    Nodes.Add(node);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Newtonsoft.Json.JsonException)
            {
                // Only I/O, access and JSON parse failures are turned into a message; other
                // exception types propagate to the caller.
                ErrorMessage = ex.Message;
            }
        }

        private static JsonNode[] BuildChildren(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    // Each property becomes a node named after the property, in the order the
                    // object lists them.
                    return obj.Properties().Select(property => BuildNode(property.Name, property.Value)).ToArray();
                case JArray array:
                    // Array items are named by position, for example the third item becomes "[2]".
                    return array.Select((item, index) => BuildNode("[" + index + "]", item)).ToArray();
                default:
                    // A scalar root, such as a bare number, yields a single node with an empty
                    // name.
                    return new[] { BuildNode(string.Empty, token) };
            }
        }

        private static JsonNode BuildNode(string name, JToken value)
        {
            // Containers get a null value and their children built recursively, so tree depth
            // follows the JSON nesting.
            if (value is JObject || value is JArray)
            {
                var node = new JsonNode(name, null);
                foreach (JsonNode child in BuildChildren(value))
                {
                    node.Children.Add(child);
                }

                return node;
            }

            // Leaves carry the JValue's raw value, so a JSON null produces a leaf whose value is
            // null.
            return new JsonNode(name, (value as JValue)?.Value);
        }

        private void Browse()
        {
            // CheckFileExists makes the dialog refuse names that do not exist. The filter lists
            // JSON first and falls back to all files.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, and only an explicit true updates the path.
            // Cancelling leaves the previous file and tree untouched.
            if (dialog.ShowDialog() == true)
            {
                SelectedFilePath = dialog.FileName;
            }
        }
    }
}
