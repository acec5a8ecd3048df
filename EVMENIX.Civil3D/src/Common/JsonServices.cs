using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Provides functionality for serializing and deserializing JSON data for Civil3D applications.
    /// Supports both serialization and deserialization.
    /// </summary>
    /// <typeparam name="T">The type of object to serialized/deserialized.</typeparam>
    internal class JsonServices<T> : ILongProcessingObject, IDisposable
    {
        #region Fields and Private Methods

        // Track whether Dispose has been called
        private bool _disposed = false;

        private JsonServiceProcessType _processType;

        private static JsonSerializerSettings _nullIgnorePropsSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Populate,
            TypeNameHandling = TypeNameHandling.None,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private Dictionary<string, List<GeometryWrapperBase>> _objectsToParse;
        private GradingData _dataObject;
        private string _path;
        private string _fileName;

        private Autodesk.AutoCAD.EditorInput.Editor _editor;

        #endregion Fields and Private Methods

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonServices{T}"/> class for parsing custom wrapper objects.
        /// </summary>
        /// <param name="editor">The AutoCAD editor instance used for displaying messages.</param>
        /// <param name="fileName">The name of the JSON file to write.</param>
        /// <param name="path">The folder the JSON file is written to.</param>
        /// <param name="edgeObjects">The dictionary of wrapper objects to parse into JSON.</param>
        /// <param name="dataObject">The grading data object that receives the serialized elements.</param>
        /// <param name="processType">Indicates whether this instance serializes or deserializes.</param>
        public JsonServices(Autodesk.AutoCAD.EditorInput.Editor editor, string fileName, string path, Dictionary<string, List<GeometryWrapperBase>> edgeObjects, 
            GradingData dataObject, JsonServiceProcessType processType)
        {
            _editor = editor;
            _processType = processType;
            _objectsToParse = edgeObjects;
            _dataObject = dataObject;
            _path = path;
            _fileName = fileName;
        }

        public JsonServices(Autodesk.AutoCAD.EditorInput.Editor editor, string filePath, JsonServiceProcessType processType)
        {
            _editor = editor;
            _path = filePath;
            _processType = processType;
        }

        #endregion Constructors and Destructors

        #region Public Methods and Private Methods

        /// <summary>
        /// Only for deserializing JSON.  We're converting from JSON as if it is a
        /// plugin-wide entity.
        /// </summary>
        private void DeserializeJsonFile()
        {
            // Serialize runs only when there are objects to parse. Deserialize always passes this
            // check.
            if (!_canRun) return;

            try
            {
                string jsonText = File.ReadAllText(_path);

                // Both branches deserialize the same way, so the type check does not change the
                // result.
                if (typeof(T) == typeof(Dictionary<string, List<SimplifiedEdgeWrapperBase>>))
                {
                    T deserializedObject = JsonConvert.DeserializeObject<T>(jsonText);
                    DeserializedObject = deserializedObject;
                }
                else
                {
                    T deserializedObject = JsonConvert.DeserializeObject<T>(jsonText);
                    DeserializedObject = deserializedObject;
                }

                // Cancellation is checked only after the whole file has been read and parsed, so
                // it only skips the success log.
                if (_cancel)
                {
                    return;
                }

                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Deserialize JSON",
                    "Successfully deserialized JSON data",
                    _path,
                    true
                );
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Deserialize JSON",
                    "Failed to deserialize JSON data",
                    _path,
                    false,
                    ex.Message
                );

                // Only the message of the original exception is kept. The inner exception and
                // stack trace are not passed on.
                throw new InvalidOperationException($"Could not deserialize JSON file: {ex.Message}");
            }
        }

        // Public Dispose method that calls the virtual Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Tell garbage collector not to call destructor (if we had one)
        }

        // Protected virtual Dispose method
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls a no-op.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (_objectsToParse != null)
                    {
                        _objectsToParse.Clear();
                        _objectsToParse = null;
                    }

                    // Clearing the dictionary empties the same instance that was assigned to the
                    // grading data object, so callers holding that object see it emptied too.
                    if (SerializedEdgeWrappers != null)
                    {
                        SerializedEdgeWrappers.Clear();
                        SerializedEdgeWrappers = null;
                    }

                    if (DeserializedDict != null)
                    {
                        DeserializedDict.Clear();
                        DeserializedDict = null;
                    }

                    // Clear reference to potentially large deserialized object
                    DeserializedObject = default(T);
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// This is for serializing AutoCAD objects, not for plugin-wide objects
        /// </summary>
        private void SimplifyAndParseJson()
        {
            // With a null or empty edge dictionary, nothing is converted or written.
            if (!_canRun) return;

            try
            {
                // The transaction is disposed by the using declaration on every path. Complete is
                // called only on the early-return path and after a successful write.
                using var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "SimplifyAndParseJson");

                // We're serializing CAD objects into a plugin-wide object
                if (!SimplifyJsonProcessor.ConvertEdges(_objectsToParse, out var serializedEdges, out var corridorJsonData, () => _cancel, true))
                    {
                    transaction.Complete();
                    return;
                }

                // Store the serialized object (JSON)
                SerializedEdgeWrappers = serializedEdges;

                // Placeholder is the grading dataobj we pass in from the data that was serialized
                var converted = (GradingFeatureLineData)_dataObject;
                converted.LotBlockElements = SerializedEdgeWrappers;
                converted.Corridors = corridorJsonData;

                // This call catches its own errors. A failed write is logged inside it, and
                // execution still reaches the success log below.
                SerializeAndWriteJsonToUserFolder(_fileName, converted, _path);

                // Log the JSON serialization operation
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Serialize JSON",
                    "Successfully serialized and wrote data to JSON",
                    Path.Combine(_path, _fileName),
                    true,
                    metrics: new Dictionary<string, object>
                    {
                        ["ElementCount"] = serializedEdges.Sum(kvp => kvp.Value.Count)
                    }
                );

                transaction.Complete();
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Serialize JSON",
                    "Failed to serialize data to JSON",
                    Path.Combine(_path, _fileName),
                    false,
                    ex.Message
                );

                GradingFeatureLinesLogger.Debug($"Could not write to JSON: {ex.Message}");
            }
        }

        public void SerializeAndWriteJsonToUserFolder(string fileName, object data, string folderPath)
        {
            // The path is built before the try so that the catch block can log it.
            string path = Path.Combine(folderPath, fileName);

            try
            {
                // Creating the folder first lets the permission probe write inside it.
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(folderPath);

                // Check if the process has permission to write to this location
                if (!HasWritePermission(folderPath))
                {
                    // This only repeats the write probe and logs a warning if it fails. The write
                    // below is still attempted and can throw into the catch.
                    RequestElevatedPermissions(folderPath);
                }

                // These settings differ from the shared settings used for reading: no $id metadata
                // is written, and reference loops are dropped instead of serialized.
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Include,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.None,
                };

                string json = JsonConvert.SerializeObject(data, settings);

                // File.WriteAllText overwrites an existing file with the same name.
                File.WriteAllText(path, json);

                // FileSize below is the string length in characters, not the byte count on disk.
                JsonDataLogger.Instance.LogMessage(
                        $"JSON file successfully written to: {path}", LogLevel.Info
                );

                // Log the write operation to file
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Successfully wrote JSON file to disk",
                    path,
                    true,
                    metrics: new Dictionary<string, object>
                    {
                        ["FileSize"] = json.Length
                    }
                );
            }
            catch (Exception ex)
            {
                // Log the failed write operation
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Failed to write JSON file to disk",
                    path,
                    false,
                    ex.Message
                );

                GradingFeatureLinesLogger.Debug("Error writing JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Same steps as the instance writer, but for JSON that has already been serialized. Errors
        /// are logged and never thrown.
        /// </summary>
        public static void WriteJsonToUserFolder(string fileName, string json, string folderPath)
        {
            string path = Path.Combine(folderPath, fileName);

            try
            {
                // Create the directory if it doesn't exist
                Directory.CreateDirectory(folderPath);

                // Check if the process has permission to write to this location
                if (!HasWritePermission(folderPath))
                {
                    RequestElevatedPermissions(folderPath);
                }

                File.WriteAllText(path, json);

                JsonDataLogger.Instance.LogMessage(
                        $"JSON file successfully written to: {path}", LogLevel.Info
                );

                // Log the write operation to file
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Successfully wrote JSON file to disk (static method)",
                    path,
                    true,
                    metrics: new Dictionary<string, object>
                    {
                        ["FileSize"] = json.Length
                    }
                );
            }
            catch (Exception ex)
            {
                // Log the failed write operation
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Write JSON File",
                    "Failed to write JSON file to disk (static method)",
                    path,
                    false,
                    ex.Message
                );

                GradingFeatureLinesLogger.Debug("Error writing JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one key from one top-level section of the plugin settings file. Every failure case
        /// returns an empty list, never null.
        /// </summary>
        public static List<string> GetJsonSectionValues(string sectionName, string keyName)
        {
            string path = ApplicationPlugin.JsonFilePath;

            if (string.IsNullOrEmpty(path))
            {
                return new List<string>();
            }

            // Splitting the path and then joining it again inside the reader gives back the same
            // full path.
            string json = ReadJsonFromUserFolder(Path.GetFileName(path), Path.GetDirectoryName(path));

            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            try
            {
                JObject? root = JsonConvert.DeserializeObject<JObject>(json);

                // Only the key match ignores case. The section name must match exactly, and a
                // section that is not a JSON object counts as missing.
                if (root == null || !(root[sectionName] is JObject section) || !section.TryGetValue(keyName, StringComparison.OrdinalIgnoreCase, out JToken? value))
                {
                    return new List<string>();  // Section missing or key not found
                }

                // Array items are turned to strings and empty ones are dropped. For example, ["a",
                // "", 3] gives "a" and "3".
                if (value.Type == JTokenType.Array)
                {
                    var list = new List<string>();

                    foreach (var item in (JArray)value)
                    {
                        var str = item.ToString();
                        if (!string.IsNullOrEmpty(str))
                        {
                            list.Add(str);
                        }
                    }

                    return list;
                }
                else
                {
                    // fallback for scalar types like number, bool, etc.
                    var str = value.ToString();
                    // A JSON null turns into an empty string, so it produces an empty list.
                    return !string.IsNullOrEmpty(str) ? new List<string> { str } : new List<string>();
                }
            }
            catch (JsonReaderException ex)
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON Value",
                    $"Failed to read key '{keyName}' from section '{sectionName}'",
                    path,
                    false,
                    ex.Message
                );

                GradingFeatureLinesLogger.Debug($"\n[JsonServices] Error reading '{keyName}' from '{sectionName}': {ex.Message}");

                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null when the folder or file is missing, or when reading fails. Errors are
        /// logged, not thrown.
        /// </summary>
        public static string? ReadJsonFromUserFolder(string fileName, string folderPath)
        {
            string path = Path.Combine(folderPath, fileName);

            try
            {
                // The folder is checked before the file so that the warning names which one is
                // missing.
                if (!Directory.Exists(folderPath))
                {
                    JsonDataLogger.Instance.LogMessage("Folder does not exist: " + folderPath, LogLevel.Warning);
                    return null;
                }

                if (!File.Exists(path))
                {
                    JsonDataLogger.Instance.LogMessage("File not found: " + path, LogLevel.Warning);
                    return null;
                }

                // Check if the process has permission to read from this location
                if (!HasReadPermission(folderPath))
                {
                    RequestElevatedPermissions(folderPath);
                }

                string json = File.ReadAllText(path);

                JsonDataLogger.Instance.LogMessage(
                    $"JSON file successfully read from: {path}", LogLevel.Info
                );

                // Log the read operation to file
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON File",
                    "Successfully read JSON file from disk",
                    path,
                    true,
                    metrics: new Dictionary<string, object>
                    {
                        ["FileSize"] = json.Length
                    }
                );

                return json;
            }
            catch (Exception ex)
            {
                // Log the failed read operation
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Read JSON File",
                    "Failed to read JSON file from disk",
                    path,
                    false,
                    ex.Message
                );

                GradingFeatureLinesLogger.Debug("Error reading JSON file: " + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// This only tests that the folder's attributes can be read. It does not confirm that the
        /// file can be read.
        /// </summary>
        private static bool HasReadPermission(string path)
        {
            try
            {
                // Attempt to get file attributes as a test
                File.GetAttributes(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a randomly named temporary file. DeleteOnClose removes it again when the handle
        /// closes.
        /// </summary>
        private static bool HasWritePermission(string folderPath)
        {
            try
            {
                // Attempt to create a temporary file to test write permissions
                var testFile = Path.Combine(folderPath, Path.GetRandomFileName());
                using (var fs = File.Create(testFile, 1, FileOptions.DeleteOnClose))
                {
                    // If we can create and write to the file, we have permissions
                }
                return true;
            }
            catch (Exception)
            {
                // If any exception occurs, we don't have write permissions
                return false;
            }
        }

        /// <summary>
        /// Grants no rights. It repeats the write probe and only logs a warning when access or IO
        /// fails. Other exceptions are not caught.
        /// </summary>
        private static void RequestElevatedPermissions(string folderPath)
        {
            try
            {
                Directory.CreateDirectory(folderPath);

                // Try to write a test file to verify permissions
                var testFile = Path.Combine(folderPath, Path.GetRandomFileName());
                using (var fs = File.Create(testFile, 1, FileOptions.DeleteOnClose))
                {
                    // Permission confirmed
                }
            }
            catch (UnauthorizedAccessException)
            {
                JsonDataLogger.Instance.LogMessage("Unable to access directory. Please run the application as administrator.", LogLevel.Warning);
            }
            catch (IOException ex)
            {
                JsonDataLogger.Instance.LogMessage($"IO error while checking permissions: {ex.Message}", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Adds _1, _2 and so on until no file or folder has that name. For example, data.json
        /// becomes data_1.json, then data_2.json.
        /// </summary>
        private static string GetUniqueFilePath(string fullPath)
        {
            string directory = Path.GetDirectoryName(fullPath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);
            int count = 1;

            while (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                string newFileName = $"{fileNameWithoutExt}_{count++}";
                fullPath = Path.Combine(directory, newFileName + extension);
            }

            return fullPath;
        }

        #endregion Public Methods and Private Methods

        #region Additional Code

        #region ILongProcessingObject

        public event LongProcessStarted ProcessingStarted;
        public event LongProcessingProgressed ProcessingProgressed;
        public event EventHandler ProcessingEnded;
        public event EventHandler CloseProgressUIRequested;

        /// <summary>
        /// Any process type other than Serialize or Deserialize does nothing.
        /// </summary>
        public void Execute()
        {
            switch (_processType)
            {
                case JsonServiceProcessType.Serialize:
                    SimplifyAndParseJson();
                    return;
                case JsonServiceProcessType.Deserialize:
                    DeserializeJsonFile();
                    return;
            }
        }

        public void OnProcessingStarted(string description, int loopCount, bool canStop)
        {
            ProcessingStarted?.Invoke(this, new LongProcessStartedEventArgs(description, loopCount, canStop));
        }

        public void OnProcessingProgressed(string progressDescription)
        {
            LongProcessingProgressEventArgs args = new LongProcessingProgressEventArgs(progressDescription);
            ProcessingProgressed?.Invoke(this, args);

            // A listener sets Cancel on the event args to stop processing. The request is kept for
            // later checks and is never reset.
            if (args.Cancel)
            {
                _cancel = true;
            }
        }

        public void OnProcessingEnded()
        {
            ProcessingEnded?.Invoke(this, EventArgs.Empty);
        }

        public void DoWork()
        {
            Execute();
        }

        public bool CanRun()
        {
            switch (_processType)
            {
                case JsonServiceProcessType.Serialize:
                    // Serialize needs at least one dictionary entry. An entry whose list is empty
                    // still counts.
                    return _objectsToParse != null && _objectsToParse.Any();
                case JsonServiceProcessType.Deserialize:
                    return true;
                default:
                    return false;
            }
        }

        public void ExecuteAction()
        {
            // This method is part of the ILongProcessingObject interface
            // and will be executed when the object is run as a long process
            DoWork();
        }

        #endregion ILongProcessingObject

        /// <summary>
        /// Gets the deserialized object.  Note that we need to cast this to whatever type it is.
        /// </summary>
        public T DeserializedObject { get; private set; }

        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> DeserializedDict { get; set; }

        /// <summary>
        /// Gets the serialized edge wrappers.
        /// </summary>
        /// <returns>The serialized edge wrappers.</returns>
        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> SerializedEdgeWrappers
        {
            get;
            private set;
        }

        /// <summary>
        /// Set if the processing of the object from the UI is cancelled
        /// </summary>
        private bool _cancel;

        /// <summary>
        /// Check if it's okay to run the object.  If it's serializing, is there an object to serialize?  If deserializing,
        /// are there any types to deserializer (i.e. basic types)
        /// </summary>
        private bool _canRun => CanRun();

        #endregion Additional Code

        /// <summary>
        /// Check if JSON can be parsed into a single BlockLots object.
        /// </summary>
        public static bool TryGetBlockLots(string json, out BlockLots blockLots)
        {
            // Parsing uses the shared settings: nulls are ignored, missing members take their
            // defaults, and $id references are resolved.
            try
            {
                blockLots = JsonConvert.DeserializeObject<BlockLots>(json, _nullIgnorePropsSettings);
                if (blockLots != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse BlockLots",
                        "Successfully parsed JSON to BlockLots object",
                        "In-memory operation",
                        true
                    );
                    return true;
                }
                // JSON that parses to null, such as the literal null, returns false but leaves
                // blockLots null without logging.
                return false;
            }
            catch (Exception)
            {
                blockLots = null;
                return false;
            }
        }

        /// <summary>
        /// Converts a JSON token into a BlockLots object by serializing it to string.
        /// </summary>
        /// <param name="token">The JSON token to convert (expected to be an object)</param>
        /// <param name="blockLots">Output parameter for the converted object</param>
        /// <returns>True if conversion succeeded; otherwise false</returns>
        public static bool TryGetBlockLots(JToken token, out BlockLots blockLots)
        {
            // Failure is not logged here. Only a successful conversion writes a log entry.
            if (JsonTokenConverter.TryConvert(token, JsonSerializer.Create(_nullIgnorePropsSettings), out blockLots))
            {
                GradingFeatureLinesLogger.Instance.LogJsonOperation(
                    "Parse BlockLots",
                    "Successfully converted JToken to BlockLots object",
                    "In-memory operation",
                    true
                );
                return true;
            }
            return false;
        }


        /// <summary>
        /// Check if JSON can be parsed into a List<BlockLots>.
        /// </summary>
        public static bool TryGetBlockLotsList(string json, out List<BlockLots> blocks)
        {
            try
            {
                // A top-level JSON object rather than an array makes this throw, so the method
                // returns false.
                blocks = JsonConvert.DeserializeObject<List<BlockLots>>(json, _nullIgnorePropsSettings);
                if (blocks != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse BlockLots List",
                        "Successfully parsed JSON to List<BlockLots> object",
                        "In-memory operation",
                        true
                    );
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                blocks = null;
                return false;
            }
        }

        /// <summary>
        /// Check if JSON can be parsed into a Dictionary<string, List<SimplifiedEdgeWrapperBase>>.
        /// </summary>
        public static bool TryGetEdgeDictionary(string json, out Dictionary<string, List<SimplifiedEdgeWrapperBase>> edgeDict)
        {
            try
            {
                // Each list entry becomes the declared base type. TypeNameHandling is None, so no
                // derived types are restored from the JSON.
                edgeDict = JsonConvert.DeserializeObject<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(json, _nullIgnorePropsSettings);
                if (edgeDict != null)
                {
                    GradingFeatureLinesLogger.Instance.LogJsonOperation(
                        "Parse Edge Dictionary",
                        "Successfully parsed JSON to edge dictionary",
                        "In-memory operation",
                        true,
                        metrics: new Dictionary<string, object>
                        {
                            ["KeyCount"] = edgeDict.Count
                        }
                    );
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                edgeDict = null;
                return false;
            }
        }
    }
}
